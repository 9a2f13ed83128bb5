using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using RalveFen.DziennikPokladowy.Local;

namespace RalveFen.DziennikPokladowy.Capture;

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class GamescopeGameFocus
{
  private static readonly TimeSpan SocketDeadline = TimeSpan.FromMilliseconds(400);
  private const string XSocketDirectory = "/tmp/.X11-unix/X";
  private const string DefaultGamescopeExecutable = "/usr/bin/gamescope";
  private const string GamescopeExecutableSetting = "RALVEFEN_RECORDER_GAMESCOPE_EXECUTABLE";
  private const string XwaylandExecutable = "/usr/bin/Xwayland";
  private const int MaximumAncestry = 32;
  /// <summary>
  /// These are SOL_SOCKET and SO_PEERCRED on Linux.
  /// </summary>
  private const int SocketLevel = 1;
  private const int PeerCredentials = 17;
  /// <summary>
  /// AT_FDCWD. Every path passed here is absolute.
  /// </summary>
  private const int CurrentDirectory = -100;
  private const int FollowLink = 0;
  /// <summary>
  /// The statx mask is TYPE | MODE | UID | INO (0x1 + 0x2 + 0x8 + 0x100). The returned mask must
  /// show all four filled.
  /// </summary>
  private const uint RequiredFields = 0x10B;

  [DllImport("libc", EntryPoint = "getuid")]
  private static extern uint GetUid();

  [DllImport("libc", EntryPoint = "geteuid")]
  private static extern uint GetEffectiveUid();

  [DllImport("libc", EntryPoint = "getsockopt")]
  private static extern int GetPeerCredentials(
    SafeSocketHandle socket,
    int level,
    int name,
    out UnixPeer peer,
    ref uint length);

  [DllImport("libc", EntryPoint = "statx")]
  private static extern int StatX(
    int directory,
    [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
    int flags,
    uint mask,
    out FileIdentity fields);

  internal static bool Matches(int compositorPid, GameProcessIdentity game)
  {
    if (compositorPid <= 0 ||
        game.ProcessId <= 0 ||
        game.StartTicks <= 0 ||
        game.BootId == Guid.Empty)
      return false;

    try
    {
      var uid = GetUid();
      // Xwayland must share this PID namespace, so the PIDs seen here, in peer credentials and
      // from X-Resource compare directly.
      var pidNamespace = new FileInfo("/proc/self/ns/pid").LinkTarget;
      var configuredExecutable =
        Environment.GetEnvironmentVariable(GamescopeExecutableSetting) ??
        DefaultGamescopeExecutable;
      // The default path must be root-owned, while an overridden path may also belong to the
      // calling user.
      var configuredOwner = configuredExecutable != DefaultGamescopeExecutable
        ? (uint?)uid
        : null;

      // Root is rejected, and so are runs where the effective uid differs from the real one.
      if (uid == 0 ||
          uid != GetEffectiveUid() ||
          pidNamespace is null ||
          !Path.IsPathFullyQualified(configuredExecutable) ||
          !Guid.TryParse(
            File.ReadAllText("/proc/sys/kernel/random/boot_id"),
            out var bootId) ||
          bootId != game.BootId ||
          !IsTrustedExecutable(
            compositorPid,
            configuredExecutable,
            configuredOwner))
        return false;

      var beforeFocus = ReadAncestry(game, compositorPid, uid);
      if (beforeFocus is null) return false;
      var firstDisplay = FindDisplay(compositorPid);
      if (firstDisplay is null) return false;
      var firstDisplayValue = firstDisplay.Value;
      var firstX = FindXwayland(firstDisplayValue.Inode, uid, pidNamespace);
      // Xwayland must not have started before the compositor, which is the last ancestry entry.
      if (firstX is null ||
          firstX.Value.StartTicks < beforeFocus[^1].StartTicks)
        return false;

      using var socket = new Socket(
        AddressFamily.Unix,
        SocketType.Stream,
        ProtocolType.IP);
      using var timeout = new CancellationTokenSource(SocketDeadline);
      socket.ConnectAsync(
        new UnixDomainSocketEndPoint(firstDisplayValue.Path),
        timeout.Token)
        .AsTask().GetAwaiter().GetResult();
      var peerLength = (uint)Marshal.SizeOf<UnixPeer>();
      // The peer of the display socket must be the compositor under the same user, with a
      // full-size credential struct.
      if (GetPeerCredentials(
            socket.SafeHandle,
            SocketLevel,
            PeerCredentials,
            out var peer,
            ref peerLength) != 0 ||
          peerLength != Marshal.SizeOf<UnixPeer>() ||
          peer.ProcessId != compositorPid ||
          peer.UserId != uid)
        return false;

      var connection = new FocusConnection(socket, timeout.Token);
      if (!connection.Open() ||
          !connection.TryReadFocusedWindow(out var window) ||
          !connection.OwnsWindow(window, game.ProcessId))
        return false;
      // Everything is read again after the X11 round trips, so a process that exits, is replaced
      // or is re-executed meanwhile fails the check. Start ticks pin each PID to one process
      // instance.
      var afterFocus = ReadAncestry(game, compositorPid, uid);
      if (afterFocus is null ||
          !beforeFocus.SequenceEqual(afterFocus) ||
          !IsTrustedExecutable(
            compositorPid,
            configuredExecutable,
            configuredOwner) ||
          FindDisplay(compositorPid) != firstDisplayValue ||
          ReadProcess(firstX.Value.ProcessId, uid) != firstX ||
          !IsTrustedExecutable(
            firstX.Value.ProcessId,
            XwaylandExecutable) ||
          new FileInfo($"{Proc(firstX.Value.ProcessId)}/ns/pid").LinkTarget !=
            pidNamespace ||
          !ReadSocketInodes(firstX.Value.ProcessId).Contains(
            firstDisplayValue.Inode) ||
          !connection.TryReadFocusedWindow(out var currentWindow) ||
          currentWindow != window ||
          timeout.IsCancellationRequested)
        return false;
      return true;
    }
    catch (Exception exception) when (
      exception is IOException or
      UnauthorizedAccessException or
      SocketException or
      OperationCanceledException or
      EntryPointNotFoundException or
      DllNotFoundException)
    {
      return false;
    }
  }

  private static List<ProcessStamp>? ReadAncestry(
    GameProcessIdentity game,
    int compositorPid,
    uint uid)
  {
    var result = new List<ProcessStamp>();
    var pid = game.ProcessId;
    while (result.Count < MaximumAncestry)
    {
      var stamp = ReadProcess(pid, uid);
      // The first entry must be the game at its recorded start, and each parent must have started
      // no later than its child, which rejects a PID reused by a newer process.
      if (stamp is null ||
          (result.Count == 0
            ? stamp.Value.StartTicks != game.StartTicks
            : stamp.Value.StartTicks > result[^1].StartTicks))
        return null;
      result.Add(stamp.Value);
      if (pid == compositorPid)
        return result.Count > 1 ? result : null;
      pid = stamp.Value.ParentId;
    }
    // Exceeding 32 hops without reaching the compositor fails.
    return null;
  }

  private static ProcessStamp? ReadProcess(int pid, uint uid)
  {
    if (pid <= 0) return null;
    var root = Proc(pid);
    var owners = File.ReadLines($"{root}/status")
      .FirstOrDefault(line => line.StartsWith("Uid:", StringComparison.Ordinal))
      ?.Substring(4)
      .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
    var owner = uid.ToString(CultureInfo.InvariantCulture);
    // Real, effective, saved and filesystem uid must all match.
    if (owners is not { Length: 4 } || !owners.All(
          user => user == owner))
      return null;
    var text = File.ReadAllText($"{root}/stat");
    // The command name in parentheses may hold spaces or ')', so fields start after the last ')'.
    // Field 0 is the state, 1 the parent PID and 19 the start time in clock ticks.
    var end = text.LastIndexOf(')');
    if (end < 0) return null;
    var fields = text[(end + 1)..]
      .Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Zombie and dead processes are rejected.
    if (fields.Length <= 19 ||
      fields[0] is "Z" or "X" or "x" ||
      !int.TryParse(
        fields[1],
        NumberStyles.None,
        CultureInfo.InvariantCulture,
        out var parent) ||
      !long.TryParse(
        fields[19],
        NumberStyles.None,
        CultureInfo.InvariantCulture,
        out var started) ||
      started <= 0)
      return null;
    return new ProcessStamp(pid, parent, started);
  }

  private static string Proc(int pid) {
    return FormattableString.Invariant($"/proc/{pid}");
  }
  private static XDisplay? FindDisplay(int compositorPid)
  {
    var inodes = ReadSocketInodes(compositorPid);
    XDisplay? first = null;
    string? lastPath = null;
    foreach (var line in File.ReadLines("/proc/net/unix"))
    {
      var fields = line.Split(
        ' ',
        8,
        StringSplitOptions.RemoveEmptyEntries);
      // Only listening (__SO_ACCEPTCON), stream, unconnected sockets whose inode the compositor
      // holds are considered.
      if (fields.Length != 8 ||
          fields[3] != "00010000" ||
          fields[4] != "0001" ||
          fields[5] != "01" ||
          !ulong.TryParse(
            fields[6],
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var inode) ||
          !inodes.Contains(inode))
        continue;

      // A leading '@' marks the abstract-namespace twin of a display socket.
      var path = fields[7].TrimStart('@');
      // The round-trip format rejects spellings such as "X01".
      if (!path.StartsWith(XSocketDirectory, StringComparison.Ordinal) ||
          !int.TryParse(
            path.AsSpan(XSocketDirectory.Length),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var index) ||
          path != FormattableString.Invariant($"{XSocketDirectory}{index}"))
        continue;
      // All matching sockets must name one display, so two display numbers give null.
      if (lastPath is not null && lastPath != path) return null;
      lastPath = path;
      // Only the filesystem socket is returned, and only one. A lone abstract socket gives null.
      if (fields[7] != path) continue;
      if (first is not null) return null;
      first = new XDisplay(path, inode);
    }
    return first;
  }

  private static HashSet<ulong> ReadSocketInodes(int pid)
  {
    var result = new HashSet<ulong>();
    foreach (var link in Directory.EnumerateFiles($"{Proc(pid)}/fd"))
    {
      var target = new FileInfo(link).LinkTarget;
      // A link reads like "socket:[4242]", and slicing from 8 while dropping the last character
      // yields 4242.
      if (target is null ||
          !target.StartsWith("socket:[", StringComparison.Ordinal) ||
          !target.EndsWith(']') ||
          !ulong.TryParse(
            target.AsSpan(8, target.Length - 9),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var inode))
        continue;
      result.Add(inode);
    }
    return result;
  }

  private static ProcessStamp? FindXwayland(
    ulong displayInode,
    uint uid,
    string pidNamespace)
  {
    ProcessStamp? result = null;
    foreach (var directory in Directory.EnumerateDirectories("/proc"))
    {
      var name = Path.GetFileName(directory);
      if (!int.TryParse(
            name,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var pid))
        continue;
      try
      {
        if (new FileInfo($"{directory}/exe").LinkTarget != XwaylandExecutable ||
            !IsTrustedExecutable(pid, XwaylandExecutable) ||
            new FileInfo($"{directory}/ns/pid").LinkTarget != pidNamespace)
          continue;
        var stamp = ReadProcess(pid, uid);
        if (stamp is null ||
            !ReadSocketInodes(pid).Contains(displayInode))
          continue;
        // A second matching Xwayland makes the result ambiguous, so it gives null.
        if (result is not null) return null;
        result = stamp;
      }
      catch (Exception exception) when (
        exception is IOException or UnauthorizedAccessException)
      {
        // Processes that exit during the scan are skipped.
        continue;
      }
    }
    return result;
  }

  private static bool IsTrustedExecutable(
    int pid,
    string path,
    uint? configuredOwner = null)
  {
    // The file at the path and the running image must be the same inode on the same device, and
    // both must pass the ownership and mode rule. This rejects a file swapped in after exec.
    return StatX(CurrentDirectory, path, FollowLink, RequiredFields, out var file) == 0 &&
      (file.Mask & RequiredFields) == RequiredFields &&
      file.IsTrustedExecutable(configuredOwner) &&
      new FileInfo($"{Proc(pid)}/exe").LinkTarget == path &&
      StatX(
        CurrentDirectory,
        $"{Proc(pid)}/exe",
        FollowLink,
        RequiredFields,
        out var actual) == 0 &&
      (actual.Mask & RequiredFields) == RequiredFields &&
      actual.IsTrustedExecutable(configuredOwner) &&
      actual.Inode == file.Inode &&
      actual.DeviceMajor == file.DeviceMajor &&
      actual.DeviceMinor == file.DeviceMinor;
  }

  private readonly record struct ProcessStamp(
    int ProcessId,
    int ParentId,
    long StartTicks);

  private readonly record struct XDisplay(string Path, ulong Inode);

  [StructLayout(LayoutKind.Explicit, Size = 256)]
  private struct FileIdentity
  {
    [FieldOffset(0)] internal uint Mask;
    [FieldOffset(20)] internal uint UserId;
    [FieldOffset(28)] internal ushort Mode;
    [FieldOffset(32)] internal ulong Inode;
    [FieldOffset(136)] internal uint DeviceMajor;
    [FieldOffset(140)] internal uint DeviceMinor;

    internal readonly bool IsTrustedExecutable(uint? configuredOwner) {
      // The owner must be root or the configured owner, the file must be regular, writable by
      // neither group nor others, and executable by its owner.
      return (UserId == 0 || UserId == configuredOwner) &&
        (Mode & 0xF000) == 0x8000 &&
        (Mode & 0x12) == 0 &&
        (Mode & 0x40) != 0;
    }
  }

  private struct UnixPeer
  {
    internal int ProcessId;
    internal uint UserId;
    internal uint GroupId;
  }

  private sealed class FocusConnection(
    Socket socket,
    CancellationToken deadline)
  {
    private const ushort X11Version = 11;
    private const uint CardinalAtom = 6;
    private const uint XResLocalClientPid = 2;
    private const byte LittleEndian = 0x6C;
    private const byte Success = 1;
    private const byte Reply = 1;
    private const int ByteQuad = 4;
    private const int FixedBytes = 32;
    private const uint PointerRoot = 1;
    private const byte CardinalFormat = 32;
    private const byte GetProperty = 20;
    private const byte GetInputFocus = 43;
    private const byte QueryClientIds = 4;
    private uint root;
    private uint focusedAtom;
    private ushort sequence;

    internal bool Open()
    {
      // The setup request is byte order 'l', protocol 11.0, with no authorization data.
      Span<byte> setup = stackalloc byte[12];
      setup.Clear();
      setup[0] = LittleEndian;
      Put(setup[2..], X11Version);
      Send(setup);
      Span<byte> header = stackalloc byte[8];
      Receive(header);
      if (header[0] != Success || U16(header[2..]) != X11Version)
        return false;
      var extra = new byte[U16(header[6..]) * ByteQuad];
      Receive(extra);
      // Byte 20 is the screen count, and exactly one screen is accepted.
      if (extra.Length < FixedBytes || extra[20] != 1) return false;
      // Screens follow the 32 fixed bytes, the vendor string padded to 4 and 8 bytes per pixmap
      // format. Example: vendor length 13 and 2 formats give 32 + 16 + 16 = 64. A screen's first
      // word is its root window, and the screen has 40 fixed bytes.
      var screen = FixedBytes +
        ((U16(extra.AsSpan(16)) + 3) & ~3) + extra[21] * 8;
      if (screen > extra.Length - 40 ||
          (root = U32(extra.AsSpan(screen))) <= PointerRoot)
        return false;
      // InternAtom with only-if-exists returns atom 0 when the property was never created.
      focusedAtom = NamedRequest(16, 1, "GAMESCOPE_FOCUSED_WINDOW"u8, out var atom)
        ? U32(atom.AsSpan(8))
        : 0;
      return focusedAtom != 0;
    }

    internal bool TryReadFocusedWindow(out uint window)
    {
      window = 0;
      // GetProperty without delete, asking for one 32-bit CARDINAL at offset 0.
      Span<byte> body = stackalloc byte[20];
      Put(body, root);
      Put(body[4..], focusedAtom);
      Put(body[8..], CardinalAtom);
      Put(body[12..], 0u);
      Put(body[16..], 1u);
      // Format 32, type CARDINAL, no bytes after and one item are required. The value sits at byte
      // 32.
      if (!Request(GetProperty, 0, body, FixedBytes + 4, out var reply) ||
          reply[1] != CardinalFormat ||
          U32(reply.AsSpan(8)) != CardinalAtom ||
          U32(reply.AsSpan(12)) != 0 ||
          U32(reply.AsSpan(16)) != 1)
        return false;
      window = U32(reply.AsSpan(FixedBytes));
      // 0 (None) and 1 (PointerRoot) are not windows.
      if (window <= PointerRoot) return false;
      // The server's own input focus must agree with the compositor's property.
      return Request(
          GetInputFocus,
          0,
          ReadOnlySpan<byte>.Empty,
          FixedBytes,
          out var focus) &&
        U32(focus.AsSpan(8)) == window;
    }

    internal bool OwnsWindow(uint window, int gamePid)
    {
      // The QueryExtension reply has its present flag at byte 8 and the opcode at 9. Extension
      // opcodes start at 128.
      if (!NamedRequest(98, 0, "X-Resource"u8, out var resource) ||
          resource[8] != 1 ||
          resource[9] < 128)
        return false;
      var opcode = resource[9];
      // QueryVersion advertises client 1.2, and QueryClientIds needs server 1.2 or newer.
      return Request(
          opcode,
          0,
          [1, 2, 0, 0],
          FixedBytes,
          out var version) &&
        U16(version.AsSpan(8)) == 1 &&
        U16(version.AsSpan(10)) >= 2 &&
        ClientPidMatches(opcode, window, XResLocalClientPid, gamePid);
    }

    private bool ClientPidMatches(
      byte opcode,
      uint window,
      uint mask,
      int gamePid)
    {
      // A single spec where the window XID selects its owning client and mask 2 asks for the local
      // PID.
      Span<byte> specification = stackalloc byte[12];
      Put(specification, 1u);
      Put(specification[4..], window);
      Put(specification[8..], mask);
      // The reply must carry one id with the echoed mask and a 4-byte value whose PID is at byte
      // 44.
      return Request(
          opcode,
          QueryClientIds,
          specification,
          FixedBytes + 16,
          out var result) &&
        U32(result.AsSpan(8)) == 1 &&
        U32(result.AsSpan(36)) == mask &&
        U32(result.AsSpan(40)) == ByteQuad &&
        unchecked((int)U32(result.AsSpan(44))) == gamePid;
    }

    private bool NamedRequest(
      byte opcode,
      byte parameter,
      ReadOnlySpan<byte> name,
      out byte[] reply)
    {
      // X11 requires the name padded to a 4-byte multiple.
      var body = new byte[4 + ((name.Length + 3) & ~3)];
      Put(body, checked((ushort)name.Length));
      name.CopyTo(body.AsSpan(4));
      return Request(opcode, parameter, body, FixedBytes, out reply);
    }

    private bool Request(
      byte opcode,
      byte parameter,
      ReadOnlySpan<byte> body,
      int replySize,
      out byte[] reply)
    {
      Span<byte> request = stackalloc byte[4 + body.Length];
      request[0] = opcode;
      request[1] = parameter;
      // The length counts 4-byte units, including the header.
      Put(request[2..], checked((ushort)(request.Length / ByteQuad)));
      body.CopyTo(request[4..]);
      ++sequence;
      Send(request);
      reply = new byte[replySize];
      Receive(reply.AsSpan(0, FixedBytes));
      // An error packet, a mismatched sequence or an unexpected length returns false with bytes
      // left unread. Every false result ends use of the connection.
      if (reply[0] != Reply || U16(reply.AsSpan(2)) != sequence ||
        U32(reply.AsSpan(4)) != (uint)(replySize - FixedBytes) / ByteQuad)
        return false;
      Receive(reply.AsSpan(FixedBytes));
      return true;
    }

    private void Send(ReadOnlySpan<byte> bytes)
    {
      while (!bytes.IsEmpty)
      {
        // Each chunk is bounded by a 100 ms socket timeout and the shared 400 ms deadline. Both
        // surface as exceptions that Matches turns into false.
        deadline.ThrowIfCancellationRequested();
        socket.SendTimeout = 100;
        var sent = socket.Send(bytes);
        if (sent <= 0) throw new EndOfStreamException();
        bytes = bytes[sent..];
      }
    }

    private void Receive(Span<byte> bytes)
    {
      while (!bytes.IsEmpty)
      {
        deadline.ThrowIfCancellationRequested();
        socket.ReceiveTimeout = 100;
        var received = socket.Receive(bytes);
        if (received <= 0) throw new EndOfStreamException();
        bytes = bytes[received..];
      }
    }

    private static ushort U16(ReadOnlySpan<byte> bytes) {
      return System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bytes);
    }

    private static uint U32(ReadOnlySpan<byte> bytes) {
      return System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes);
    }

    private static void Put(Span<byte> bytes, ushort value) {
      BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
    }

    private static void Put(Span<byte> bytes, uint value) {
      BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
    }
  }
}
