using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MireBex.Core.Devices;

namespace MireBex.Core.Printing
{
    public enum Align { Left, Center, Right }

    /// <summary>
    /// Turns a <see cref="ReceiptDocument"/> into the bytes an ESC/POS printer prints. Each command
    /// is the profile's own ("commands" in its file) when it has one, else the standard ESC/POS one.
    /// </summary>
    public class ReceiptEncoder
    {
        // The commands a printer profile can set, and what is sent when it does not.
        private static readonly Dictionary<string, byte[]> Defaults = new Dictionary<string, byte[]>
        {
            ["init"] = new byte[] { 0x1B, 0x40 },               // ESC @
            ["boldOn"] = new byte[] { 0x1B, 0x45, 1 },          // ESC E n
            ["boldOff"] = new byte[] { 0x1B, 0x45, 0 },
            ["largeOn"] = new byte[] { 0x1D, 0x21, 0x10 },      // GS ! n: double width
            ["largeOff"] = new byte[] { 0x1D, 0x21, 0 },
            ["alignLeft"] = new byte[] { 0x1B, 0x61, 0 },       // ESC a n
            ["alignCenter"] = new byte[] { 0x1B, 0x61, 1 },
            ["alignRight"] = new byte[] { 0x1B, 0x61, 2 },
            ["cut"] = new byte[] { 0x1D, 0x56, 0x42, 0 },       // GS V B 0: feed to the cutter, partial cut
            ["open"] = new byte[] { 0x1B, 0x70, 0, 25, 250 },   // ESC p 0: pulse the drawer pin
        };

        private readonly DeviceProfile _profile;
        private readonly Encoding _encoding;

        public ReceiptEncoder(DeviceProfile profile, int codePage = 437)
        {
            _profile = profile;
            _encoding = GetEncoding(codePage);
        }

        public byte[] Encode(ReceiptDocument document)
        {
            var ms = new MemoryStream();
            void W(byte[] b) => ms.Write(b, 0, b.Length);
            W(Cmd("init"));
            // The printer starts left-aligned, plain and single width after init; a style is sent
            // only where it changes.
            var align = Align.Left;
            bool bold = false, large = false;
            foreach (var l in document.Lines)
            {
                if (l.Align != align) W(Cmd("align" + l.Align));
                if (l.Bold != bold) W(Cmd(l.Bold ? "boldOn" : "boldOff"));
                if (l.Large != large) W(Cmd(l.Large ? "largeOn" : "largeOff"));
                align = l.Align; bold = l.Bold; large = l.Large;
                W(_encoding.GetBytes(l.Text ?? ""));
                ms.WriteByte(0x0A);
            }
            W(Cmd("cut"));
            return ms.ToArray();
        }

        /// <summary>The profile's "open" command, else the standard ESC p pulse on pin 2.</summary>
        public byte[] OpenDrawer() => Cmd("open");

        private byte[] Cmd(string name)
        {
            var t = _profile?.Command(name);
            return t != null ? CommandTemplate.Build(t, null, _encoding) : Defaults[name];
        }

        /// <summary>Null when a raw printer profile is usable; otherwise the first command name it
        /// sets that the encoder does not know (a misspelt one would silently fall back).</summary>
        public static string Validate(DeviceProfile profile)
        {
            var unknown = (profile.Commands?.Keys ?? Enumerable.Empty<string>()).FirstOrDefault(k => !Defaults.ContainsKey(k));
            return unknown == null ? null
                : "unknown command \"" + unknown + "\" (" + string.Join(", ", Defaults.Keys) + ")";
        }

        /// <summary>The printer's code page (437, 858, 936, …); characters it lacks print as '?', an
        /// unknown page falls back to 437.</summary>
        public static Encoding GetEncoding(int codePage) => GenericLineDisplay.GetEncoding(codePage);
    }
}
