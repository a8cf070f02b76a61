namespace Narnia.Assistant
{
    /// <summary>
    /// The state of a promotion bill (promondx.status).
    /// </summary>
    public enum BillStateType
    {
        Inited = 0
    }
}
