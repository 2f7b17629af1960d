namespace Mimerex.General
{
    /// <summary>
    /// Module numbers of the main products in the activation key.
    /// </summary>
    public static class ModuleCodes
    {
        public const int SD = 1443;
        public const int AM = 1253;
        // No number for the approval portal appears in the code; it takes one no other module uses.
        public const int ApprovePortal = 4;
    }
}
