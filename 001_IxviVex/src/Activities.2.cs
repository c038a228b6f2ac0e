namespace IxviVex
{
    public partial class Activities
    {
        /// <summary>
        /// Hook called first thing by the constructor; it has no body, so the call compiles away.
        /// </summary>
        partial void CreateDummyClassInstance(object instance);
    }
}
