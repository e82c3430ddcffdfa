using System.Collections.Generic;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Base class for all expression elements in system
    /// </summary>
    public abstract class ExpressionBase
    {
        /// <summary>
        /// Type of expression
        /// </summary>
        public virtual ExpressionType ExpressionType { get; protected set; }

        /// <summary>
        /// Child expressions
        /// </summary>
        public List<ExpressionBase> InnerExpressions { get; }

        /// <summary>
        /// Empty constructor just initializes the InnerExpressions property value
        /// </summary>
        protected ExpressionBase()
        {
            // The list is created once and never replaced, so callers change its contents in
            // place.
            InnerExpressions = new List<ExpressionBase>();
        }
    }
}
