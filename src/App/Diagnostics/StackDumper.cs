/*
 * Builds a plain-text native stack report for up to four threads of the current x64 process whose
 * start address lies inside a named module. The loaded-module list is captured first. Then a
 * process snapshot is taken with a virtual-memory clone and per-thread register contexts, and
 * every stack read goes through a reader over that clone, so the walk sees memory as it was at
 * capture time. Each thread is unwound one frame at a time, using the .pdata and unwind-info
 * tables of whichever module holds the current address, and the first frame is also checked for an
 * epilogue by instruction pattern. Modules touched by the walk are listed at the end with their
 * file version and symbol-file identifiers, read from their PE headers.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace App.Diagnostics;

/// <summary>
/// Builds native stack traces for the threads that a given module started. The live
/// process is captured with <c>PssCaptureSnapshot</c>, and each captured thread context
/// is unwound with the owning module's .pdata / unwind-info tables.
///
/// Frame addresses are resolved against the modules loaded at capture time, so
/// frames whose caller lives in a different DLL resolve correctly.
/// </summary>
internal static class StackDumper
{
    internal const string WpfGfxModuleName = "wpfgfx_cor3.dll";
    internal const int RegisterSlotCount = 4;

    /// <summary>
    /// Unwind codes number the integer registers in the same order as the captured context, so
    /// index 4 of every register array here is the stack pointer.
    /// </summary>
    private const int Rsp = 4;

    // ---- x64 unwind operation codes ----------------------------------------
    private const int UwopPushNonvol = 0;
    /// <summary>
    /// These values are the operation field, the low nibble of the second byte of each two-byte
    /// unwind-code slot.
    /// </summary>
    private const int UwopAllocLarge = 1;
    private const int UwopAllocSmall = 2;
    private const int UwopSetFpreg = 3;
    private const int UwopSaveNonvol = 4;
    private const int UwopSaveNonvolFar = 5;
    private const int UwopEpilog = 6;
    private const int UwopSpareCode = 7;
    /// <summary>
    /// The two XMM save operations are only sized by OpSlots and then skipped during the walk,
    /// because only integer registers are tracked.
    /// </summary>
    private const int UwopSaveXmm128 = 8;
    private const int UwopSaveXmm128Far = 9;
    private const int UwopPushMachframe = 10;

    // ---- kernel32 snapshot APIs ------------------------------------------
    [DllImport("kernel32.dll")]
    private static extern int PssCaptureSnapshot(nint process, uint flags, uint contextFlags, out nint snapshot);

    /// <summary>
    /// Each Pss* call returns a Win32 error code, with zero for success, so callers test for
    /// non-zero rather than a boolean.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern int PssQuerySnapshot(nint snapshot, int infoClass, out nint buffer, int bufferLength);

    [DllImport("kernel32.dll")]
    private static extern int PssWalkMarkerCreate(nint alloc, out nint marker);

    [DllImport("kernel32.dll")]
    private static extern int PssWalkSnapshot(nint snapshot, int infoClass, nint marker, [Out] byte[] buffer, int bufferLength);

    [DllImport("kernel32.dll")]
    private static extern int PssWalkMarkerFree(nint marker);

    [DllImport("kernel32.dll")]
    private static extern int PssFreeSnapshot(nint process, nint snapshot);

    /// <summary>
    /// Used both on the snapshot's clone handle and on the current process handle;
    /// SnapshotMemoryReader decides which one to try.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(nint process, nint baseAddress, [Out] byte[] buffer, nint size, out nint bytesRead);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    /// <summary>
    /// Module names that fail this pattern are stored as empty, and symbol-file names that fail it
    /// are reported as missing.
    /// </summary>
    private static readonly Regex SafeFileNameRx = new(
        @"^[A-Za-z0-9._+\-]+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Export names that do not match this pattern are dropped from a module's symbol table, so
    /// they never appear in frame descriptions.
    /// </summary>
    private static readonly Regex SymbolNameRx = new(
        Resources2.UiStrings.SymbolNamePattern, RegexOptions.CultureInvariant);

    // ---- output rendering ------------------------------------------------

    public static string DumpCurrentProcessStack()
    {
        return DumpModuleStack(Resources2.UiStrings.DumpTargetModule, Resources2.UiStrings.DumpTargetLabel);
    }

    /// <summary>
    /// Tries the capture at most three times, sleeping 100 ms and then 200 ms between tries. stage
    /// carries the error code of the last try, and null is returned once all three fail.
    /// </summary>
    private static PssSnapshot OpenSnapshotWithRetry(out int stage)
    {
        int attempt = 1;
        while (true)
        {
            PssSnapshot s = PssSnapshot.Open(out stage);
            if (s != null || attempt >= 3) return s;
            Thread.Sleep(100 * attempt);
            attempt++;
        }
    }

    internal static string DumpModuleStack(string moduleName, string label)
    {
        // The unwind-code handling, the register offsets and the context layout below all follow
        // the x64 format, so any other architecture gets a message instead.
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            return Resources2.UiStrings.UnsupportedX64Process;

        var sb = new StringBuilder();
        try
        {
            // Modules are captured before the snapshot, and this list alone resolves frame
            // addresses, so a module loaded after this point shows up as an unresolved frame.
            var modules = ProcessModules.Capture();
            var targetModule = modules.FindModuleByName(moduleName);
            if (targetModule == null)
                return Resources2.UiStrings.ModuleNotLoaded + label + Resources2.UiStrings.ModuleNotLoadedTail;

            using var snapshot = OpenSnapshotWithRetry(out int captureStage);
            if (snapshot == null)
                return Resources2.UiStrings.SnapshotCaptureFailed + captureStage + Resources2.UiStrings.ErrorTail;

            var mem = new SnapshotMemoryReader(snapshot.CloneHandle, modules);
            // Threads are matched by the start address from their snapshot record, which is stored
            // in ThreadLocalBase, and not by where they run now. Sorting by id before taking four
            // keeps the choice stable from run to run.
            var interesting = snapshot.EnumerateThreads()
                .Where(t => targetModule.Contains(t.ThreadLocalBase))
                .OrderBy(t => t.ThreadId)
                .Take(4)
                .ToList();

            // A module that is loaded but started none of the captured threads gets the same
            // message as a module that is not loaded.
            if (interesting.Count == 0)
                return Resources2.UiStrings.ModuleNotLoaded + label + Resources2.UiStrings.ModuleNotLoadedTail;

            // Shared by every thread, so each module is listed once in the trailing section, in
            // the order the walk first touched it.
            var seen = new List<ModuleImage>();
            foreach (var t in interesting)
            {
                sb.Append(Resources2.UiStrings.ThreadSectionPrefix).Append(t.ThreadId).Append(Resources2.UiStrings.ThreadSectionMiddle).Append(label).Append(Resources2.UiStrings.ThreadSectionTail);
                foreach (string line in Unwind(t, mem, modules, seen))
                    sb.Append(line).Append('\n');
            }

            sb.Append(Resources2.UiStrings.ModulesSection);
            foreach (var m in seen)
                sb.Append(Resources2.UiStrings.ModuleEntryPrefix).Append(m.FormatModuleInfo(mem)).Append('\n');
        }
        catch (Exception e)
        {
            // Only the exception's type name is appended, after the sections already written, so a
            // failure in the middle of a walk still returns the partial report.
            sb.Append(Resources2.UiStrings.DumpErrorPrefix).Append(e.GetType().FullName).Append(Resources2.UiStrings.ErrorTail);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Walks a copy of the captured registers, so the thread record stays unchanged. The walk stops
    /// at the 60-frame cap, at an address outside every captured module, at an unwind error, at a
    /// zero return address, or when the stack pointer fails to grow.
    /// </summary>
    private static List<string> Unwind(ThreadFrameInfo t, SnapshotMemoryReader mem, ProcessModules modules,
                                       List<ModuleImage> seen)
    {
        var lines = new List<string>();
        var gprs = (ulong[])t.Registers.Clone();
        ulong pc = t.FrameBase;
        // StackPointer holds the thread's TEB address, and the stack bounds are read from it. When
        // they can't be read, both bounds stay zero and only the monotonic check below applies.
        mem.ReadRange(t.StackPointer, out var rangeLo, out var rangeHi);
        for (int depth = 0; ; depth++)
        {
            if (depth >= 60) { lines.Add(Resources2.UiStrings.FrameLimitReached); break; }
            bool leaf = depth == 0;
            // Caller frames are looked up at pc - 1 because a return address can point just past a
            // call that ends its function, which is the start of the next function or module.
            var dbg = modules.FindModuleContaining(leaf ? pc : pc - 1);
            if (dbg == null) { lines.Add(Resources2.UiStrings.UnresolvedFrameModule); break; }
            if (!seen.Contains(dbg)) seen.Add(dbg);

            lines.Add(Resources2.UiStrings.FramePrefix + dbg.DescribeAddress(pc, leaf, mem));

            ulong spBefore = gprs[4];
            string unwound = Unwind(dbg, leaf, gprs, ref pc, mem);
            if (unwound != null)
            {
                lines.Add(Resources2.UiStrings.FrameErrorPrefix + unwound + Resources2.UiStrings.FrameErrorTail);
                break;
            }
            if (pc == 0) break;

            ulong spAfter = gprs[4];
            // Each unwind must strictly raise RSP, or the walk could repeat the same frame
            // forever. When the TEB bounds were read, the new RSP must also stay within [rangeLo,
            // rangeHi].
            if (spAfter <= spBefore || (rangeHi != 0 && (spAfter > rangeHi || spAfter < rangeLo)))
            { lines.Add(Resources2.UiStrings.NonMonotonicUnwind); break; }
        }
        return lines;
    }

    /// <summary>
    /// Unwinds one frame in place. On success, gprs holds the caller's registers, pc holds the
    /// return address, and null is returned. On any failure a message is returned and gprs may be
    /// partly updated, which the caller only reports before it stops.
    /// </summary>
    private static string Unwind(ModuleImage dbg, bool leaf,
                                 ulong[] gprs, ref ulong pc, SnapshotMemoryReader mem)
    {
        uint offset = (uint)(pc - dbg.BaseAddress);
        // The same pc - 1 rule as the module lookup: a caller frame's return address may already
        // lie outside the calling function's range.
        RuntimeFunctionEntry? cur = dbg.FindRuntimeFunction(leaf ? offset : offset - 1, mem);
        // A function with no table entry is treated as one that never moved RSP, so its return
        // address sits at [rsp]. This holds only for the first frame; deeper frames report an
        // error.
        if (!cur.HasValue)
        {
            if (!leaf) return Resources2.UiStrings.UnresolvedFrameMap;
            if (!mem.ReadPointer(gprs[4], out pc)) return Resources2.UiStrings.CallerContextClipped;
            gprs[4] += 8;
            return null;
        }

        uint pcRel = offset - cur.Value.Begin;
        UnwindInfo uw = dbg.GetUnwindInfo(cur.Value.Unwind, mem);
        // Flags holds the header's second byte, which the x64 format defines as the prologue size,
        // so pcRel >= Flags means the prologue has fully run.
        if (uw == null) return Resources2.UiStrings.BadUnwindInfo;

        // Once the first frame is past its prologue, it may be inside an epilogue that has already
        // undone part of the prologue. If the bytes at pc match an epilogue, that is replayed
        // instead of the unwind codes.
        if (leaf && pcRel >= uw.Flags && TryUnwindEpilogue(gprs, ref pc, mem))
            return null;

        // returnBase is the base for the save-nonvolatile offsets. It is RSP when there is no
        // frame register, or frame register minus 16 × FrameOffset once that register is set.
        // Example: register 5 with FrameOffset 2 gives gprs[5] - 32.
        ulong returnBase;
        if (uw.FrameRegister == 0)
            returnBase = gprs[4];
        else if (pcRel >= uw.Flags || uw.HasChain || uw.IsInProlog(pcRel))
            returnBase = gprs[uw.FrameRegister] - 16u * uw.FrameOffset;
        else
            returnBase = gprs[4];

        bool alreadyUnwound = false;
        // On the primary unwind info, only codes whose offset is at most pcRel apply, because only
        // those prologue instructions have already run.
        uint pcScan = pcRel;
        for (int hop = 0; ; hop++)
        {
            if (hop > 32) return Resources2.UiStrings.UnwindChainTooDeep;
            byte[] info = uw.UnwindCodes;
            int slots;
            for (int i = 0; i < uw.CodeCount; i += slots)
            {
                // Slot layout: byte 0 is the prologue offset just after the instruction, and byte
                // 1 holds the operation in its low nibble and the info in its high nibble.
                // Example: 0x04, 0x32 gives offset 4, operation 2, info 3, which unwinds as 3 × 8
                // + 8 = 32 bytes.
                byte codeOffset = info[i * 2];
                int unwindOp = info[i * 2 + 1] & 0xF;
                int opInfo = info[i * 2 + 1] >> 4;
                slots = OpSlots(unwindOp, opInfo);
                // An unknown operation, or one whose operand slots would run past CodeCount, stops
                // the frame rather than misreading the following codes.
                if (slots == 0 || i + slots > uw.CodeCount) return "bad op/info";
                // Version-2 epilog descriptors describe epilogue locations, not prologue effects,
                // so they are skipped like codes that have not run yet.
                if (codeOffset > pcScan || (uw.UnwindType >= 2 && unwindOp == UwopEpilog)) continue;
                switch (unwindOp)
                {
                    case UwopPushNonvol:
                        // Reverses a push: the register named by the info field is reloaded from
                        // [rsp], and the stack pointer moves up one word.
                        if (!mem.ReadPointer(gprs[4], out gprs[opInfo])) return Resources2.UiStrings.CallerContextClipped;
                        gprs[4] += 8;
                        break;
                    case UwopAllocLarge:
                        // Info 0 takes the next slot as a count of 8-byte words, so 0x0030 gives
                        // 384 bytes. Otherwise the next two slots hold a raw 32-bit byte count.
                        gprs[4] += opInfo == 0 ? U16(info, (i + 1) * 2) * 8u : U32(info, (i + 1) * 2);
                        break;
                    case UwopAllocSmall:
                        // Info 0–15 maps to 8–128 bytes in steps of 8.
                        gprs[4] += (ulong)opInfo * 8 + 8;
                        break;
                    case UwopSetFpreg:
                        gprs[4] = gprs[uw.FrameRegister] - 16u * uw.FrameOffset;
                        break;
                    case UwopSaveNonvol:
                        // The next slot is a word offset from returnBase, so 0x0006 reads the
                        // saved register from returnBase + 48.
                        if (!mem.ReadPointer(returnBase + (uint)(U16(info, (i + 1) * 2) * 8), out gprs[opInfo]))
                            return Resources2.UiStrings.CallerContextClipped;
                        break;
                    case UwopSaveNonvolFar:
                        if (!mem.ReadPointer(returnBase + U32(info, (i + 1) * 2), out gprs[opInfo]))
                            return Resources2.UiStrings.CallerContextClipped;
                        break;
                    case UwopPushMachframe:
                        // Info 1 means an extra error-code word sits below the machine frame. The
                        // return address is read at the frame start and the saved RSP three words
                        // above it, which makes the usual return-address pop below unnecessary.
                        if (opInfo != 0) gprs[4] += 8;
                        if (!mem.ReadPointer(gprs[4], out pc) || !mem.ReadPointer(gprs[4] + 3 * 8, out gprs[4]))
                            return Resources2.UiStrings.CallerContextClipped;
                        alreadyUnwound = true;
                        break;
                }
            }
            if (!uw.HasChain) break;
            uw = dbg.GetUnwindInfo(uw.ChainedUnwindAddress, mem);
            if (uw == null) return Resources2.UiStrings.BadUnwindInfo;
            // A chained parent's prologue always ran to completion before the fragment, so all of
            // its codes apply.
            pcScan = uint.MaxValue;
        }

        // Ordinary frames end with the return address at [rsp], which is popped into pc.
        if (!alreadyUnwound)
        {
            if (!mem.ReadPointer(gprs[4], out pc)) return Resources2.UiStrings.CallerContextClipped;
            gprs[4] += 8;
        }
        return null;
    }

    /// <summary>
    /// Gives the number of two-byte slots each operation uses, operand slots included. Zero for
    /// operations 11–15 marks the data as corrupt, and both parsers stop on it.
    /// </summary>
    private static int OpSlots(int unwindOp, int opInfo) => unwindOp switch
    {
        UwopPushNonvol or UwopAllocSmall or UwopSetFpreg or UwopPushMachframe => 1,
        UwopAllocLarge => opInfo == 0 ? 2 : 3,
        UwopSaveNonvol or UwopEpilog or UwopSaveXmm128 => 2,
        UwopSaveNonvolFar or UwopSpareCode or UwopSaveXmm128Far => 3,
        _ => 0,
    };

    /// <summary>
    /// Recognizes an epilogue at pc: an optional positive stack adjustment (add rsp imm8, add rsp
    /// imm32, or lea rsp,[reg+disp]), then a run of pops, then a return. When the pattern holds,
    /// the pops and the return are replayed from stack memory. Example: 48 83 C4 28 5B C3 gives rsp
    /// += 0x28, a pop into register 3, then return.
    /// </summary>
    private static bool TryUnwindEpilogue(ulong[] gprs, ref ulong pc, SnapshotMemoryReader mem)
    {
        var code = new byte[32];
        // Falls back to 16 bytes when 32 can't be read. The unread tail stays zero, which ends the
        // pop scan and fails the return test.
        if (!mem.ReadMemory(pc, code, code.Length) && !mem.ReadMemory(pc, code, 16))
            return false;

        int off = 0;
        ulong rsp = gprs[4];
        List<int> pops;
        ulong[] next;
        if (code[0] == 0x48 && code[1] == 0x83 && code[2] == 0xC4 && (sbyte)code[3] > 0)
        { rsp += (ulong)(sbyte)code[3]; off = 4; }
        else if (code[0] == 0x48 && code[1] == 0x81 && code[2] == 0xC4 && (int)U32(code, 3) > 0)
        { rsp += U32(code, 3); off = 7; }
        else if ((code[0] == 0x48 || code[0] == 0x49)
              && code[1] == 0x8D && ((code[2] >> 3) & 7) == 4 && (code[2] & 7) != 4
              && ((code[2] & 0xC0) == 0x40 || (code[2] & 0xC0) == 0x80))
        {
            int r = (code[2] & 7) + (code[0] == 0x49 ? 8 : 0);
            int d = (code[2] & 0xC0) == 0x40 ? (int)(sbyte)code[3] : (int)U32(code, 3);
            rsp = gprs[r] + (ulong)d;
            off = (code[2] & 0xC0) == 0x40 ? 4 : 7;
        }

        pops = new List<int>();
        // Stopping two bytes before the end keeps the code[off + 1] reads in the 0x41 and F3 C3
        // tests inside the array.
        while (off < code.Length - 2)
        {
            if (code[off] >= 0x58 && code[off] <= 0x5F)
            { pops.Add(code[off] - 0x58); off++; }
            else if (code[off] == 0x41 && code[off + 1] >= 0x58 && code[off + 1] <= 0x5F)
            { pops.Add(code[off + 1] - 0x58 + 8); off += 2; }
            else break;
        }
        if (!(code[off] == 0xC3 || code[off] == 0xC2 || (code[off] == 0xF3 && code[off + 1] == 0xC3)))
            return false;

        // The pops are applied to a copy, so a failed read leaves gprs exactly as it was for the
        // regular unwind that follows.
        next = (ulong[])gprs.Clone();
        foreach (int r in pops)
        {
            if (!mem.ReadPointer(rsp, out next[r])) return false;
            rsp += 8;
        }
        if (!mem.ReadPointer(rsp, out ulong ret)) return false;
        next[4] = rsp + 8;

        Array.Copy(next, gprs, gprs.Length);
        pc = ret;
        return true;
    }

    /// <summary>
    /// These readers throw when offset + size passes the array end, and that exception lands in
    /// DumpModuleStack's catch.
    /// </summary>
    private static ushort U16(byte[] b, int offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(offset, 2));

    private static uint U32(byte[] b, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(offset, 4));

    private static ulong U64(byte[] b, int offset) =>
        BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(offset, 8));

    // ---- PE image model ---------------------------------------------------

    private readonly record struct RuntimeFunctionEntry(uint Begin, uint End, uint Unwind);

    /// <summary>
    /// Parsed header of one unwind-info block. UnwindType is the low three bits of byte 0 (only 1
    /// or 2 are accepted), Flags is byte 1, CodeCount is byte 2, and the frame register and its
    /// scaled offset share byte 3. The chain fields are filled only when HasChain is set.
    /// </summary>
    private sealed class UnwindInfo
    {
        public int UnwindType;
        public bool HasChain;
        public byte Flags;
        public int CodeCount;
        public int FrameRegister;
        public uint FrameOffset;
        public uint ChainedUnwindAddress;
        public uint ChainedBeginRva;
        public byte[] UnwindCodes = Array.Empty<byte>();

        /// <summary>
        /// Returns true once pcRel reaches the offset of the first SetFpreg code, that is, once the
        /// frame register holds its frame value. It returns false when there is no such code or
        /// when the codes hit an unknown operation.
        /// </summary>
        public bool IsInProlog(uint pcRel)
        {
            int i = 0;
            while (i < CodeCount)
            {
                int op = UnwindCodes[i * 2 + 1] & 0xF;
                if (op == UwopSetFpreg) return pcRel >= UnwindCodes[i * 2];
                int slots = OpSlots(op, UnwindCodes[i * 2 + 1] >> 4);
                if (slots == 0) return false;
                i += slots;
            }
            return false;
        }
    }

    /// <summary>
    /// A module loaded in the process: resolves addresses to export names, finds
    /// .pdata entries and unwind info, and reads version and debug-symbol identifiers.
    /// </summary>
    private sealed class ModuleImage
    {
        public readonly string ModuleName;
        public readonly ulong BaseAddress;
        public readonly ulong ModuleSize;
        /// <summary>
        /// Header data is parsed at most once per module. A zero RVA or size means the directory is
        /// absent or the headers could not be read.
        /// </summary>
        private bool _headersRead;
        private uint _exportRva, _exportSize;
        private uint _resourceRva, _resourceSize;
        private uint _pdataRva, _pdataSize;
        private uint _debugRva, _debugSize;
        /// <summary>
        /// Cached raw .pdata. An empty array after a failed read is kept, so the read is never
        /// retried.
        /// </summary>
        private byte[] _pdata;
        /// <summary>
        /// Export symbols sorted by address, with one entry per address; built on first use by
        /// LoadExports.
        /// </summary>
        private (uint addr, string name)[] _symbols;

        public ModuleImage(string name, ulong baseAddress, ulong size)
        {
            ModuleName = SafeFileNameRx.IsMatch(name) ? name : "";
            BaseAddress = baseAddress;
            ModuleSize = size;
        }

        /// <summary>
        /// Testing addr - BaseAddress avoids computing BaseAddress + ModuleSize, which could
        /// overflow.
        /// </summary>
        public bool Contains(ulong addr) => addr >= BaseAddress && addr - BaseAddress < ModuleSize;

        /// <summary>
        /// exact is true only for the first frame. For return addresses the lookup uses target - 1,
        /// but the printed offset uses target, so it shows the real address. A table-derived
        /// function start is named only when an export sits exactly there. With no table entry, an
        /// export up to 255 bytes below is used instead, and otherwise the plain module offset is
        /// printed.
        /// </summary>
        public string DescribeAddress(ulong addr, bool exact, SnapshotMemoryReader pm)
        {
            uint target = (uint)(addr - BaseAddress);
            uint lookup = exact ? target : target - 1;
            uint? exportAddr = FunctionStartRva(lookup, pm);
            string hit = null;
            if (exportAddr.HasValue)
            {
                hit = FindExactSymbol(exportAddr.Value, pm);
            }
            else
            {
                var pub = FindPrecedingSymbol(lookup, pm);
                if (pub.HasValue && lookup - pub.Value.addr < 256)
                {
                    hit = pub.Value.name;
                    exportAddr = pub.Value.addr;
                }
            }
            return hit != null
                ? $"{ModuleName}!{hit}+0x{target - exportAddr.Value:X}"
                : $"{ModuleName}+0x{target:X}";
        }

        /// <summary>
        /// Four comma-separated fields: module name, file version, symbol-file name, and
        /// symbol-file id, with "--" for each one that can't be read.
        /// </summary>
        public string FormatModuleInfo(SnapshotMemoryReader pm)
        {
            var (pdbName, pdbId) = GetPdbInfo(pm);
            return $"{ModuleName},{GetFileVersion(pm) ?? "--"},{pdbName ?? "--"},{pdbId ?? "--"}";
        }

        // ---- PE helpers ---------------------------------------------------

        private string GetFileVersion(SnapshotMemoryReader pm)
        {
            // Walks the resource tree three levels down. At the top level it picks the id entry
            // 16, and at the two lower levels it takes the first entry. It then scans the data for
            // a signature followed by the version words.
            EnsureHeaders(pm);
            if (_resourceRva == 0 || _resourceSize < 16) return null;
            uint dirOffset = 0;
            for (int level = 0; level < 3; level++)
            {
                var dir = new byte[16];
                if (!pm.ReadMemory(BaseAddress + _resourceRva + dirOffset, dir, 16)) return null;
                // A directory header is 16 bytes, with the named-entry count at 12 and the
                // id-entry count at 14. The 8-byte entries follow it, named ones first, which is
                // why the id search starts at namedCount.
                ushort namedCount = U16(dir, 12);
                int total = namedCount + U16(dir, 14);
                if (total == 0 || total > 4096) return null;
                var entries = new byte[total * 8];
                if (!pm.ReadMemory(BaseAddress + _resourceRva + dirOffset + 16, entries, entries.Length)) return null;
                int index = -1;
                if (level > 0)
                {
                    index = 0;
                }
                else
                {
                    for (int e = namedCount; e < total; e++)
                    {
                        if (U32(entries, e * 8) == 16)
                        {
                            index = e;
                            break;
                        }
                    }
                }
                if (index < 0) return null;
                uint target = U32(entries, index * 8 + 4);
                // The high bit marks a subdirectory. It is required at levels 0 and 1 and must be
                // clear at level 2, where the entry points to a data entry.
                if (((target & 0x80000000u) != 0) != (level < 2)) return null;
                dirOffset = target & 0x7FFFFFFFu;
            }

            var dataEntry = new byte[8];
            if (!pm.ReadMemory(BaseAddress + _resourceRva + dirOffset, dataEntry, 8)) return null;
            // A data entry holds the data's RVA and size. The size is capped at 64 KiB, and
            // anything under 52 bytes is rejected.
            int length = (int)Math.Min(U32(dataEntry, 4), 65536u);
            if (length < 52) return null;
            var data = new byte[length];
            if (!pm.ReadMemory(BaseAddress + U32(dataEntry, 0), data, length)) return null;
            for (int v = 0; v + 16 <= length; v += 4)
            {
                if (U32(data, v) != 0xFEEF04BDu) continue;
                uint ms = U32(data, v + 8);
                uint ls = U32(data, v + 12);
                string sep = Resources2.UiStrings.VersionSeparator;
                // Example: ms 0x00060002 and ls 0x00030004 print as 6, 2, 3, 4 joined by the
                // separator.
                return $"{ms >> 16}{sep}{ms & 0xFFFF}{sep}{ls >> 16}{sep}{ls & 0xFFFF}";
            }
            return null;
        }

        private void EnsureHeaders(SnapshotMemoryReader pm)
        {
            if (_headersRead) return;
            // Set before reading, so a module with unreadable headers is tried once and then keeps
            // all its directory fields at zero.
            _headersRead = true;
            var dos = new byte[64];
            if (!pm.ReadMemory(BaseAddress, dos, dos.Length) || dos[0] != 'M' || dos[1] != 'Z') return;
            int e_lfanew = BinaryPrimitives.ReadInt32LittleEndian(dos.AsSpan(0x3C, 4));
            if (e_lfanew <= 0 || e_lfanew > 0x1000) return;
            // 0x108 bytes reach the end of a sixteen-entry data directory in a 64-bit optional
            // header.
            const int nt = 0x108;
            var b = new byte[nt];
            if (!pm.ReadMemory(BaseAddress + (ulong)e_lfanew, b, nt)) return;
            if (U32(b, 0) != 0x00004550 || U16(b, 0x18) != 0x20B) return;
            // The directory count sits at 0x84, and directory i starts at 0x88 + 8i: index 0 is
            // exports, 2 resources, 3 the exception table (.pdata) and 6 debug.
            uint numDirs = U32(b, 0x84);
            if (numDirs > 0)
            {
                _exportRva = U32(b, 0x88);
                _exportSize = U32(b, 0x8C);
            }
            if (numDirs > 2)
            {
                _resourceRva = U32(b, 0x98);
                _resourceSize = U32(b, 0x9C);
            }
            if (numDirs > 3)
            {
                _pdataRva = U32(b, 0xA0);
                _pdataSize = U32(b, 0xA4);
            }
            if (numDirs > 6)
            {
                _debugRva = U32(b, 0xB8);
                _debugSize = U32(b, 0xBC);
            }
        }

        public RuntimeFunctionEntry? FindRuntimeFunction(uint rva, SnapshotMemoryReader pm)
        {
            if (_pdata == null)
            {
                EnsureHeaders(pm);
                byte[] table = Array.Empty<byte>();
                if (_pdataSize >= 12 && _pdataSize <= 0x2000000)
                {
                    // .pdata entries are 12 bytes each (begin, end and unwind RVAs), so a trailing
                    // partial entry is cut off.
                    var raw = new byte[_pdataSize - _pdataSize % 12];
                    if (pm.ReadMemory(BaseAddress + _pdataRva, raw, raw.Length)) table = raw;
                }
                _pdata = table;
            }
            // Binary search over entries sorted by begin address, with each range half-open [from,
            // to).
            int lo = 0, hi = _pdata.Length / 12 - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >>> 1;
                uint from = U32(_pdata, mid * 12);
                uint to = U32(_pdata, mid * 12 + 4);
                if (rva < from) hi = mid - 1;
                else if (rva >= to) lo = mid + 1;
                else
                {
                    uint unwindRva = U32(_pdata, mid * 12 + 8);
                    // A set low bit means the unwind field points at another 12-byte entry, whose
                    // third word gives the unwind-info RVA.
                    if ((unwindRva & 1) == 0)
                        return new RuntimeFunctionEntry(from, to, unwindRva);
                    var indirect = new byte[12];
                    if (!pm.ReadMemory(BaseAddress + (unwindRva & ~1u), indirect, 12)) return null;
                    return new RuntimeFunctionEntry(from, to, U32(indirect, 8));
                }
            }
            return null;
        }

        public UnwindInfo GetUnwindInfo(uint rva, SnapshotMemoryReader pm)
        {
            var rf = new byte[4];
            if (!pm.ReadMemory(BaseAddress + rva, rf, 4)) return null;
            byte codes = rf[2];
            // Codes are stored as an even number of slots. Example: 3 codes round to 4 slots, or 8
            // bytes, so a chained entry starts at 4 + 8 = 12.
            int infoSize = (codes + 1 & ~1) * 2;
            // The flags are the high five bits of byte 0, and the chain flag is bit 2 of those
            // flags.
            bool chained = ((rf[0] >> 3) & 4) != 0;
            var b = new byte[4 + infoSize + (chained ? 12 : 0)];
            if (!pm.ReadMemory(BaseAddress + rva, b, b.Length)) return null;
            var u = new UnwindInfo
            {
                UnwindType = rf[0] & 7,
                HasChain = chained,
                Flags = rf[1],
                CodeCount = codes,
                FrameRegister = rf[3] & 0xF,
                FrameOffset = (uint)(rf[3] >> 4),
                UnwindCodes = b.AsSpan(4, codes * 2).ToArray()
            };
            if (u.UnwindType is not 1 and not 2) return null;
            if (chained)
            {
                u.ChainedBeginRva = U32(b, 4 + infoSize);
                u.ChainedUnwindAddress = U32(b, 4 + infoSize + 8);
            }
            return u;
        }

        /// <summary>
        /// Follows chain links up to 32 times, so an address in a chained fragment resolves to the
        /// begin RVA of the function that owns the fragment.
        /// </summary>
        private uint? FunctionStartRva(uint rva, SnapshotMemoryReader pm)
        {
            var entry = FindRuntimeFunction(rva, pm);
            if (!entry.HasValue) return null;
            uint begin = entry.Value.Begin, unwindRva = entry.Value.Unwind;
            for (int hop = 0; hop < 32; hop++)
            {
                var chained = GetUnwindInfo(unwindRva, pm);
                if (chained == null || !chained.HasChain) break;
                begin = chained.ChainedBeginRva;
                unwindRva = chained.ChainedUnwindAddress;
            }
            return begin;
        }

        private string FindExactSymbol(uint key, SnapshotMemoryReader pm)
        {
            var syms = LoadExports(pm);
            // RvaComparer ignores the name, so this finds an export at exactly key.
            int idx = Array.BinarySearch(syms, (key, ""), RvaComparer.Instance);
            if (idx < 0) return null;
            return syms[idx].name;
        }

        private (uint addr, string name)? FindPrecedingSymbol(uint key, SnapshotMemoryReader pm)
        {
            var syms = LoadExports(pm);
            int idx = Array.BinarySearch(syms, (key, ""), RvaComparer.Instance);
            // With export addresses [0x100, 0x200] and key 0x180, the search returns ~1, so idx
            // becomes 0 and 0x100 is chosen. A key below every export gives -1 and no symbol.
            if (idx < 0) idx = ~idx - 1;
            if (idx < 0) return null;
            return syms[idx];
        }

        private (uint addr, string name)[] LoadExports(SnapshotMemoryReader pm)
        {
            if (_symbols != null) return _symbols;
            // Cached as empty before reading, so a module with unreadable exports is not parsed
            // again.
            _symbols = Array.Empty<(uint, string)>();
            EnsureHeaders(pm);
            if (_exportSize < 40 || _exportSize > 0x1000000) return _symbols;
            byte[] eat = new byte[(int)_exportSize];
            if (!pm.ReadMemory(BaseAddress + _exportRva, eat, eat.Length)) return _symbols;
            // The function and name counts are capped at 100000, which bounds the arrays allocated
            // from image data.
            uint rawCount = Math.Min(U32(eat, 20), 100000u);
            uint numNames = Math.Min(U32(eat, 24), 100000u);
            uint funcsRva = U32(eat, 28);
            uint namesRva = U32(eat, 32);
            uint ordnRva = U32(eat, 36);
            byte[] funcs = new byte[(int)rawCount * 4];
            byte[] names = new byte[(int)numNames * 4];
            byte[] ords = new byte[(int)numNames * 2];
            if (!pm.ReadMemory(BaseAddress + funcsRva, funcs, funcs.Length)
                || !pm.ReadMemory(BaseAddress + namesRva, names, names.Length)
                || !pm.ReadMemory(BaseAddress + ordnRva, ords, ords.Length))
                return _symbols;
            var items = new List<(uint addr, string name)>();
            for (int i = 0; i < numNames; i++)
            {
                ushort ordinal = U16(ords, i * 2);
                // Skips ordinals beyond the function table, and skips entries whose RVA falls
                // inside the export directory, which the PE format uses for forwarder strings.
                if (ordinal >= rawCount) continue;
                uint fnRva = U32(funcs, ordinal * 4);
                if (fnRva >= _exportRva && fnRva < _exportRva + _exportSize) continue;
                string name = ReadExportName(U32(names, i * 4), eat, pm);
                if (name == null || !SymbolNameRx.IsMatch(name)) continue;
                items.Add((fnRva, name));
            }
            // Several names can share one address. The ordinal-first name is kept, so the same
            // alias is printed every time.
            _symbols = items
                .OrderBy(i => i.addr)
                .ThenBy(i => i.name, StringComparer.Ordinal)
                .GroupBy(i => i.addr)
                .Select(g => g.First())
                .ToArray();
            return _symbols;
        }

        private string ReadExportName(uint nameRva, byte[] eat, SnapshotMemoryReader pm)
        {
            // Names inside the already-read export block are taken from it. Others are read from
            // memory and capped at 256 bytes, and an empty or unterminated name gives null.
            if (nameRva >= _exportRva && nameRva < (long)_exportRva + eat.Length)
            {
                int off = (int)(nameRva - _exportRva);
                int nul = Array.IndexOf(eat, (byte)0, off);
                return nul <= off ? null : Encoding.ASCII.GetString(eat, off, nul - off);
            }
            var b = new byte[256];
            if (!pm.ReadMemory(BaseAddress + nameRva, b, b.Length)) return null;
            int z = Array.IndexOf(b, (byte)0);
            return z <= 0 ? null : Encoding.ASCII.GetString(b, 0, z);
        }

        private (string pdbName, string pdbId) GetPdbInfo(SnapshotMemoryReader pm)
        {
            EnsureHeaders(pm);
            // Debug entries are 28 bytes, so this accepts one to 64 entries.
            if (_debugSize < 28 || _debugSize > 1792) return (null, null);
            var dir = new byte[(int)_debugSize];
            if (!pm.ReadMemory(BaseAddress + _debugRva, dir, dir.Length)) return (null, null);
            for (int k = 0; k + 28 <= dir.Length; k += 28)
            {
                // Only entries of type 2 with a non-zero data RVA at +20 are examined. The first
                // one whose data starts with the expected signature gives the name and id.
                if (U32(dir, k + 12) != 2) continue;
                uint dataRva = U32(dir, k + 20);
                if (dataRva == 0) continue;
                var cv = new byte[284];
                // Reads 284 bytes, or 88 when the longer read fails near the end of readable
                // memory.
                if (!pm.ReadMemory(BaseAddress + dataRva, cv, cv.Length) && !pm.ReadMemory(BaseAddress + dataRva, cv, 88)) continue;
                if (U32(cv, 0) != 0x53445352u) continue;
                // The GUID sits at 4, the age at 20, and a NUL-terminated path at 24. Only the
                // last path component is kept, and the id is the uppercase GUID followed by the
                // age.
                var guid = new Guid(cv.AsSpan(4, 16));
                uint age = U32(cv, 20);
                int nul = Array.IndexOf(cv, (byte)0, 24);
                string path = nul > 24 ? Encoding.UTF8.GetString(cv, 24, nul - 24) : "";
                string file = path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                return (SafeFileNameRx.IsMatch(file) ? file : null,
                        guid.ToString(Resources2.UiStrings.PdbGuidFormat).ToUpperInvariant() + age.ToString(Resources2.UiStrings.PdbAgeFormat));
            }
            return (null, null);
        }
    }

    private sealed class RvaComparer : IComparer<(uint, string)>
    {
        public static readonly RvaComparer Instance = new();

        /// <summary>
        /// Orders by address only, which both binary searches over the export table rely on.
        /// </summary>
        public int Compare((uint, string) x, (uint, string) y) => x.Item1.CompareTo(y.Item1);
    }

    // ---- process-memory / module-map types ---------------------------------

    private sealed class ProcessModules
    {
        private readonly List<ModuleImage> _modules;
        private ProcessModules(List<ModuleImage> modules) => _modules = modules;

        /// <summary>
        /// Each ProcessModule is disposed as soon as its name, base and size have been copied.
        /// </summary>
        public static ProcessModules Capture()
        {
            var list = new List<ModuleImage>();
            using var self = Process.GetCurrentProcess();
            foreach (ProcessModule m in self.Modules)
            {
                using (m)
                    list.Add(new ModuleImage(m.ModuleName ?? "", (ulong)m.BaseAddress, (ulong)m.ModuleMemorySize));
            }
            return new ProcessModules(list);
        }

        /// <summary>
        /// Case-insensitive and returns the first match. Names blanked by SafeFileNameRx can't
        /// match a non-empty name.
        /// </summary>
        public ModuleImage FindModuleByName(string name) =>
            _modules.FirstOrDefault(m =>
                string.Equals(m.ModuleName, name, StringComparison.OrdinalIgnoreCase));

        public ModuleImage FindModuleContaining(ulong addr) =>
            _modules.FirstOrDefault(m => m.Contains(addr));
    }

    /// <summary>
    /// As filled by EnumerateThreads: StackPointer holds the TEB address, ThreadLocalBase the
    /// thread start address, FrameBase the instruction pointer, and Registers the 16 integer
    /// registers.
    /// </summary>
    private sealed class ThreadFrameInfo
    {
        public uint ThreadId;
        public ulong StackPointer;
        public ulong ThreadLocalBase;
        public ulong FrameBase;
        public ulong[] Registers = new ulong[16];
    }

    private sealed class SnapshotMemoryReader
    {
        private readonly nint _clone;
        private readonly ProcessModules _modules;
        /// <summary>
        /// A single buffer shared by every pointer read, so calls on one reader must not overlap.
        /// </summary>
        private readonly byte[] _word = new byte[8];

        public SnapshotMemoryReader(nint clone, ProcessModules modules)
        {
            _clone = clone;
            _modules = modules;
        }

        public bool ReadMemory(ulong va, byte[] buf, int len)
        {
            if (len <= 0 || len > buf.Length) return false;
            if (ReadFrom(_clone, va, buf, len)) return true;
            // Falls back to the live process only for addresses inside a captured module.
            return _modules.FindModuleContaining(va) != null && ReadFrom(GetCurrentProcess(), va, buf, len);
        }

        public bool ReadPointer(ulong va, out ulong val)
        {
            val = 0;
            // Pointer reads go to the clone only, so stack words always come from the captured
            // state.
            if (!ReadFrom(_clone, va, _word, 8)) return false;
            val = U64(_word, 0);
            return true;
        }

        public void ReadRange(ulong teb, out ulong low, out ulong high)
        {
            low = high = 0;
            // The TEB holds the stack base at +8 and the stack limit at +16. Bounds are set only
            // when the limit lies below the base.
            if (teb == 0 || !ReadPointer(teb + 8, out var stackBase) || !ReadPointer(teb + 16, out var stackLimit)) return;
            if (stackLimit < stackBase) { low = stackLimit; high = stackBase; }
        }

        private static bool ReadFrom(nint process, ulong va, byte[] buf, int len)
        {
            if (process == nint.Zero || va == 0) return false;
            // A short read counts as a failure, so callers never see partly filled buffers.
            return ReadProcessMemory(process, (nint)va, buf, (nint)len, out nint n) && (long)n == len;
        }
    }

    // ---- snapshot capture + thread walk ---------------------------------

    private sealed class PssSnapshot : IDisposable
    {
        private const uint CaptureVaClone = 1u;
        private const uint CaptureThreads = 128u;
        private const uint CaptureThreadContext = 256u;
        /// <summary>
        /// The low two bits of these requested flags are checked again on each thread's context.
        /// </summary>
        private const uint ContextFlags = 0x100003u;

        private const int QueryVaCloneInformation = 1;
        private const int WalkThreadInformation = 3;

        /// <summary>
        /// Byte offsets into one 120-byte thread record and into the first 256 bytes of the context
        /// it points to.
        /// </summary>
        private const int ThreadEntrySize = 120;
        private const int TebOffset = 8;
        private const int ProcessIdOffset = 16;
        private const int ThreadIdOffset = 20;
        private const int StartAddressOffset = 88;
        private const int FlagsOffset = 104;
        private const int ContextSizeOffset = 110;
        private const int ContextPointerOffset = 112;
        private const uint TerminatedFlag = 1u;
        private const int ContextReadSize = 256;
        private const int ContextFlagsOffset = 48;
        private const int RegistersOffset = 120;
        private const int RipOffset = 248;

        private nint _snapshot;

        public nint CloneHandle { get; private set; }

        public static PssSnapshot Open(out int stage)
        {
            var snap = new PssSnapshot();
            // stage reports the failing call's error code, so DumpModuleStack can show which step
            // failed.
            stage = PssCaptureSnapshot(GetCurrentProcess(),
                CaptureVaClone | CaptureThreads | CaptureThreadContext,
                ContextFlags,
                out snap._snapshot);
            if (stage != 0) return null;
            stage = PssQuerySnapshot(snap._snapshot, QueryVaCloneInformation, out var clone, nint.Size);
            // The snapshot is freed here, because a caller that gets null has nothing to dispose.
            if (stage != 0) { snap.Dispose(); return null; }
            snap.CloneHandle = clone;
            return snap;
        }

        public List<ThreadFrameInfo> EnumerateThreads()
        {
            var list = new List<ThreadFrameInfo>();
            if (PssWalkMarkerCreate(nint.Zero, out nint marker) != 0) return list;
            try
            {
                var rec = new byte[ThreadEntrySize];
                var context = new byte[ContextReadSize];
                uint selfPid = unchecked((uint)Environment.ProcessId);
                // At most 4096 records are read, and any non-zero status from the walk ends the
                // loop.
                for (int guard = 0; guard < 4096; guard++)
                {
                    if (PssWalkSnapshot(_snapshot, WalkThreadInformation, marker, rec, rec.Length) != 0) break;
                    // Every record must belong to this process. A mismatch aborts the dump through
                    // DumpModuleStack's catch.
                    if (U32(rec, ProcessIdOffset) != selfPid)
                        throw new InvalidOperationException();
                    if ((U32(rec, FlagsOffset) & TerminatedFlag) != 0) continue;
                    if (U16(rec, ContextSizeOffset) < ContextReadSize) continue;
                    ulong ctxAddr = U64(rec, ContextPointerOffset);
                    if (ctxAddr == 0) continue;
                    // The record's context pointer refers to memory in this process, so it is read
                    // through the current-process handle.
                    if (!ReadProcessMemory(GetCurrentProcess(), (nint)ctxAddr, context, ContextReadSize, out nint n)
                        || n != ContextReadSize) continue;
                    // Threads whose context lacks either of the two low flag bits are skipped,
                    // because their registers can't be trusted for unwinding.
                    if ((U32(context, ContextFlagsOffset) & 3u) != 3) continue;
                    var info = new ThreadFrameInfo
                    {
                        ThreadId = U32(rec, ThreadIdOffset),
                        StackPointer = U64(rec, TebOffset),
                        ThreadLocalBase = U64(rec, StartAddressOffset),
                        FrameBase = U64(context, RipOffset)
                    };
                    for (int r = 0; r < 16; r++)
                        info.Registers[r] = U64(context, RegistersOffset + r * 8);
                    list.Add(info);
                }
            }
            finally { PssWalkMarkerFree(marker); }
            return list;
        }

        public void Dispose()
        {
            // Safe to call more than once. It clears both handles, so later reads through the
            // clone handle fail.
            if (_snapshot == nint.Zero) return;
            PssFreeSnapshot(GetCurrentProcess(), _snapshot);
            _snapshot = nint.Zero;
            CloneHandle = nint.Zero;
        }
    }
}
