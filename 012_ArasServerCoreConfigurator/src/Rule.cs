namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Domain describing rule
    /// </summary>
    public class Rule
    {
        /// <summary>
        /// Id property
        /// </summary>
        public string Id { get; set; }
        
        /// <summary>
        /// Name property
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Definition of the rule
        /// </summary>
        public ExpressionBase Definition { get; set; }
    }
}
