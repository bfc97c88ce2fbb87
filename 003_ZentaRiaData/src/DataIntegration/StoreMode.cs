namespace ZentaRia.Data.DataIntegration
{
    /// <summary>
    /// Direction in which values move between an object and the store.
    /// </summary>
    public enum StoreMode
    {
        TwoWays = 0,
        ReadOnly = 1,
        WriteOnly = 2,
        /// <summary>
        /// Neither loaded from a row nor sent on save.
        /// </summary>
        None = 3
    }
}
