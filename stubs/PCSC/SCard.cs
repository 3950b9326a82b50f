// Stand-in for the PC/SC library and its SAM AV helper: each simulated reader is a PC/SC reader "<complete name> Contact 0" whose card is the reader's SAM.
using SpringCard.SpringCore.Direct;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SpringCard.PCSC
{
    public static class SCARD
    {
        /// <summary>The PC/SC readers and the simulated reader file behind each.</summary>
        internal static (string Name, string Path)[] Readers()
        {
            return DirectDevice.GetList(DirectDevice.ListMode.AnyPcsc)
                .Select(path => (State: DeviceState.Load(path), Path: path))
                .Where(r => r.State != null)
                .Select(r => (r.State.CompleteName() + " Contact 0", r.Path))
                .ToArray();
        }

        public static string ReaderLike(string pattern)
        {
            Regex like = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
            return Readers().Select(r => r.Name).FirstOrDefault(name => like.IsMatch(name));
        }

        public static bool ReaderExists(string name)
        {
            return Readers().Any(r => r.Name == name);
        }
    }

    public class SCardChannel
    {
        internal readonly string Path;

        public SCardChannel(string readerName)
        {
            Path = SCARD.Readers().FirstOrDefault(r => r.Name == readerName).Path;
        }

        internal SamAvState Sam { get { return (Path == null) ? null : DeviceState.Load(Path)?.SamAv; } }

        public bool CardPresent { get { return Sam != null; } }

        /// <summary>
        /// No PC/SC connection is opened in this stub: the result only tells whether the simulated
        /// reader holds a SAM, whereas a PC/SC exclusive connect reserves the card for this process
        /// alone.
        /// </summary>
        public bool ConnectExclusive()
        {
            return CardPresent;
        }
    }
}

namespace SpringCard.PCSC.CardHelpers
{
    public class SamAV
    {
        public enum EPKIHash : byte
        {
            SHA256 = SamAvState.Sha256
        }

        public enum Result
        {
            Success,
            Error
        }

        readonly SCardChannel channel;

        public SamAV(SCardChannel channel)
        {
            this.channel = channel;
        }

        public bool ReadVersion()
        {
            return channel.CardPresent;
        }

        public Result PKIGenerateHash(EPKIHash algorithm, byte[] data, out byte[] hash)
        {
            hash = null;
            SamAvState sam = channel.Sam;
            return ((sam != null) && sam.Hash((byte)algorithm, data, out hash)) ? Result.Success : Result.Error;
        }

        public Result PKIGenerateSignature(byte keyIndex, EPKIHash algorithm, byte[] hash, out byte[] signature)
        {
            signature = null;
            SamAvState sam = channel.Sam;
            return ((sam != null) && sam.Sign(keyIndex, (byte)algorithm, hash, out signature)) ? Result.Success : Result.Error;
        }

        public Result PKIVerifySignature(byte keyIndex, EPKIHash algorithm, byte[] hash, byte[] signature, out bool valid)
        {
            SamAvState sam = channel.Sam;
            valid = false;
            using (var key = sam?.Key(keyIndex))
                if (key == null)
                    return Result.Error;
            valid = sam.Verify(keyIndex, (byte)algorithm, hash, signature);
            return Result.Success;
        }
    }
}
