/*
 * Declares internal enums of option codes with fixed numeric values, so each member converts to a
 * known integer; TrustProviderFlags is a bit set whose members can be combined.
 */
using System;

namespace NSCommon.Auth
{
    internal enum AllocMethod { HGlobal, CoTaskMem };

    internal enum UiChoice
    {
        /// <summary>
        /// Numbering starts at 1, so NoUI, NoBad and NoGood are 2, 3 and 4.
        /// </summary>
        All = 1,
        NoUI,
        NoBad,
        NoGood
    }

    internal enum RevocationCheckFlags
    {
        None = 0,
        WholeChain
    }

    internal enum UnionChoice
    {
        File = 1,
        Catalog,
        Blob,
        Signer,
        Cert
    }

    /// <summary>
    /// Each member is a single bit, so they can be OR-ed together; no member uses the value 8.
    /// </summary>
    [Flags]
    internal enum TrustProviderFlags
    {
        UseIE4Trust = 1,
        NoIE4Chain = 2,
        NoPolicyUsage = 4,
        RevocationCheckNone = 16,
        RevocationCheckEndCert = 32,
        RevocationCheckChain = 64,
        RecovationCheckChainExcludeRoot = 128,
        Safer = 256,
        HashOnly = 512,
        UseDefaultOSVerCheck = 1024,
        LifetimeSigning = 2048
    }

    internal enum UIContext
    {
        Execute = 0,
        Install = 1
    }

    internal enum StateAction
    {
        Ignore = 0x00000000,
        Verify = 0x00000001,
        Close = 0x00000002,
        AutoCache = 0x00000003,
        AutoCacheFlush = 0x00000004
    }
}
