/*
 * Types shared across the partial Program class. These are the target and action enums, and the
 * ProgramParameters record that the parsers fill and that main and the action methods read. A
 * single instance is held in programParameters.
 */
using System;

namespace SpringCoreDirectCli
{
    partial class Program
    {
        public enum Target
        {
            /// <summary>
            /// Unknown is the default until a parser picks a target. A command line that never sets
            /// it ends with no action chosen.
            /// </summary>
            Unknown = 0,
            SamAv,
            AtEcc,
            AtAes
        }

        public enum Action
        {
            /// <summary>
            /// Unknown is the default. AfterParseArgs rejects any command line that leaves the
            /// action at this value.
            /// </summary>
            Unknown = 0,
            Init,
            Blank,
            SetKey,
            RsaKeygen,
            RsaGetPub,
            RsaGetPri,
            RsaSetPri,
            RsaSign,
            RsaVerify,
            EccKeygen,
            EccGetPub,
            EccGetPri,
            EccSetPri,
            EccSign,
            EccVerify,
            PkiHash,
            PkiSubject,
            PkiLock,
            PkiGetX509Csr,
            PkiSetCrt,
            PkiGetCrt
        }

        public class ProgramParameters
        {
            public Target target = Target.Unknown;
            public bool dontOpenTarget = false;
            public bool dontCloseTarget = false;

            public Action action = Action.Unknown;
            /// <summary>
            /// Stays 0xFF when no key index is parsed, as for init, blank, hash and subject.
            /// </summary>
            public byte keyIndex = 0xFF;
            /// <summary>
            /// Number of file names AfterParseArgs must consume after the action words. Inputs are
            /// read before outputs.
            /// </summary>
            public int wantInputFiles = 0;
            public int wantOutputFiles = 0;

            public byte[] rawInput = null;
            public bool rawOutput = false;
            public bool overwriteOutputFiles = false;
        };

        private ProgramParameters programParameters = new ProgramParameters();
    }
}
