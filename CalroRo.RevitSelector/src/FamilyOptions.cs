using Autodesk.Revit.DB;

namespace CalroRo.RevitSelector
{
    /// <summary>
    /// Keeps existing family types when loading families from memory
    /// </summary>
    public sealed class FamilyOptions : IFamilyLoadOptions
    {
        /// <summary>
        /// If the Family Type already exists, we don't overwrite it. Also, we don't want to reload the family if it's already in the project
        /// </summary>
        public bool OnFamilyFound(bool inUse, out bool overwrite)
        {
            // inUse is not consulted, so placed and unplaced families get the same answer.
            overwrite = false;      // Mimic a new family type
            return true;            // Load the family and keep its parameter values if in use. This also mean "don't overwrite the current family with this new one from the family in memory"
        }

        /// <summary>
        /// Shared families are handled the same way
        /// </summary>
        public bool OnSharedFamilyFound(Family shared, bool inUse, out FamilySource source, out bool overwrite)
        {
            // Shared subfamilies come from the family being loaded rather than the copy already in
            // the project.
            source = FamilySource.Family;       // Load the Family from File / memory
            overwrite = false;                  // Mimic a new family type
            // Returning false here would cancel loading this family.
            return true;                        // Load the family and keep its parameter values if in use. This also mean "don't overwrite the current family with this new one from the family in memory"
        }
    }
}
