namespace IxbeNia.Resources
{
    /// <summary>
    /// Marks the baud rates that belong to the serial link.
    /// </summary>
    public class RS232
    {
    }

    /// <summary>
    /// Marks the baud rates that belong to the CAN link.
    /// </summary>
    public class CAN
    {
    }
}
