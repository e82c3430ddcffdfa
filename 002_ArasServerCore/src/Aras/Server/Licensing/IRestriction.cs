namespace Aras.Server.Licensing
{
    /// <summary>
    /// Represents a restriction that may exist in a feature license. 
    /// The type of the restriction is dependent on the implementation of the restriction.
    /// It maintains some state information and allows the state to be checked and prompt 
    /// the license system as to if the state is in violation of the restriction terms.
    /// </summary>
    internal interface IRestriction
    {
        /// <summary>
        /// Tells whether the restriction is complete.
        /// </summary>
        bool Complete();
    }
}
