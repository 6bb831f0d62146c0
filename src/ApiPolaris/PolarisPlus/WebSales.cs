namespace ApiPolaris
{
    /// <summary>
    /// Imported with "using static" by PolarisPlus; nothing of it is used there.
    /// </summary>
    public static class WebSales { }
}
