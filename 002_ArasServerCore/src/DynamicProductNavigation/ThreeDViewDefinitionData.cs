/*
 * Holds one dynamic view definition's ids and name. IsValid is recomputed on each read and checks
 * only that the tree grid view definition id is non-empty.
 */
namespace Aras.Server.Core.DynamicProductNavigation
{
    internal class ThreeDViewDefinitionData
    {
        public string TreeGridViewDefinitionId { get; set; }

        public string DynamicViewDefinitionId { get; set; }

        public string DynamicViewDefinitionName { get; set; }

        public bool IsValid => ValidateCurrentData();

        public bool ValidateCurrentData()
        {
            bool isValid = true;

            if (string.IsNullOrEmpty(TreeGridViewDefinitionId))
            {
                isValid = false;
            }

            return isValid;
        }
    }
}
