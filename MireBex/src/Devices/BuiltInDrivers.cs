/*
 * Registers the four built-in drivers with a DeviceFactory. Each registration pairs one of the id
 * constants with a device role and a Create delegate that builds the device from its DeviceSetup.
 * The id constants are public, so other code can refer to these drivers by the same keys.
 */
using MireBex.Core.Devices;
using MireBex.Core.Models;
using MireBex.Core.Pricing;

namespace MireBex.Devices
{
    public static class BuiltInDrivers
    {
        public const string Screen = "screen.wpf";
        public const string SimulatedScale = "scale.simulator";
        public const string SimulatedDisplay = "display.simulator";
        public const string WindowsPrinter = "printer.windows";

        public static void Register(DeviceFactory factory)
        {
            factory.Register(new DriverInfo
            {
                Id = Screen,
                Role = "screen",
                Create = s => new CustomerScreen(s)
            });
            factory.Register(new DriverInfo
            {
                Id = SimulatedScale,
                Role = "scale",
                Create = s => new SimulatedScaleDevice(s)
            });
            // The lambda captures factory, so DisplayText is read each time a line display is
            // created rather than once at registration.
            factory.Register(new DriverInfo
            {
                Id = SimulatedDisplay,
                Role = "lineDisplay",
                Create = s => new SimulatedDisplayDevice(s, factory.DisplayText)
            });
            factory.Register(new DriverInfo
            {
                Id = WindowsPrinter,
                Role = "receiptPrinter",
                Create = s => new WindowsDriverPrinter(s)
            });
        }
    }
}
