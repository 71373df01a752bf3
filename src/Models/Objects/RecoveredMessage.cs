namespace IxsaTra.Models.Objects
{
    /// <summary>
    /// Recovered message.
    /// </summary>
    public sealed class RecoveredMessage : RecoveredObject
    {
    }
}
