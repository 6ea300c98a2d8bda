/*
 * Opens a cash drawer by sending the profile's "open" command bytes, built once, through Post.
 */
namespace MireBex.Core.Devices
{
	public class GenericDrawer : DeviceBase, ICashDrawer
	{
		readonly byte[] _open;
		public GenericDrawer(DeviceSetup setup, IDeviceLink link) : base(setup, link)
		{
			_open = CommandTemplate.Build(setup.Profile.Command("open"), null, null);
		}
		public void Open()
		{
			Post(() => Send(_open));
		}
	}
}
