namespace Brarovo.Framework.Common.Office
{
    /// <summary>
    /// Edition of the product: a single restaurant (RMS) or a chain. The deployment aliases name
    /// the same two values.
    /// </summary>
    public enum BackVisualizationMode
    {
        RMS,
        Chain,
        BackOffice = RMS,
        Server = Chain
    }
}
