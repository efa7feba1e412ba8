namespace SatelliteSim.Pages.ListenPages
{
    /// <summary>
    /// Values of Orbit.PortMode, a byte: 0 a plain serial port, 1 the USB-CAN adapter.
    /// </summary>
    public static class ComPortMode
    {
        public const byte UART = 0x00;
    }
}
