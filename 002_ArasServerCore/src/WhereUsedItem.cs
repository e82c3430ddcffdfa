/*
 * Extends StructureItem so the displayed keyed name can carry a "* " marker. Once ShowAsterics is
 * set to true, reading KeyedName turns "Part 1" into "* Part 1", while assigning a value stores it
 * unmarked in the base.
 */
namespace Aras.Server.Core
{
    internal class WhereUsedItem : StructureItem
    {
        private bool _showAsterics = false;

        internal bool ShowAsterics
        {
            set { _showAsterics = value; }
        }

        #region Constructors

        internal WhereUsedItem(InnovatorDataSet rs)
            : base(rs) { }
        #endregion

        #region Properties

        public override string KeyedName
        {
            get
            {
                string keyedName = base.KeyedName;
                if (_showAsterics)
                    keyedName = "* " + keyedName;
                return keyedName;
            }
            set
            {
                base.KeyedName = value;
            }
        }
        #endregion
    }
}
