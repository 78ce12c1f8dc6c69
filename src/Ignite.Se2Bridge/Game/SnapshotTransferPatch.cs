using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using Keen.Game2.Game.Networking;

namespace Ignite.Se2Bridge.Game;

/// <summary>
/// Sends world snapshots through a temp file instead of the message pipe.
/// </summary>
/// <remarks>
/// A serialized snapshot can be several megabytes, and pushing it through the
/// control pipe turns each one into a long synchronous write.  This patch moves
/// the bytes instead:
///
///   * Every serialized snapshot above 400 KB is written, gzip-compressed, to a
///     file below the OS temp directory.  The buffer given back to the game is a
///     small handle: magic, raw length, the length and SHA-256 of the raw bytes,
///     and the file path.
///   * Every handle is caught again on the receiving side before the game sees
///     it, so DeserializeSnapshot only ever gets real bytes.  A missing file, a
///     wrong length or a failed digest check is rejected with an error rather
///     than passed through.
/// </remarks>
internal static class SnapshotTransferPatch
{
	/// <summary>Leading bytes that mark a buffer as a handle rather than a snapshot.</summary>
	private static readonly byte[] Magic = "IGNITE-SNAPSHOT-HANDLE-V1\n"u8.ToArray();

	/// <summary>Snapshots at or under this size take the normal pipe path untouched.</summary>
	private const int DivertAboveBytes = 400 * 1024;

	private const string FilePrefix = "ignite-se2-snapshot-";

	private static readonly Action<string> NoLog = _ => { };
	private static Action<string> _log = NoLog;

	public static void Apply(Harmony harmony, Action<string> log)
	{
		_log = log ?? NoLog;

		harmony.Patch(
			AccessTools.Method(typeof(MockNetworkComponent), "SerializeSnapshot"),
			postfix: new HarmonyMethod(AccessTools.Method(typeof(SnapshotTransferPatch), nameof(AfterSerialize))));

		harmony.Patch(
			AccessTools.Method(typeof(MockNetworkComponent), "DeserializeSnapshot"),
			prefix: new HarmonyMethod(AccessTools.Method(typeof(SnapshotTransferPatch), nameof(BeforeDeserialize))));

		CleanUpStaleFiles();
		_log($"Snapshot transfer patched. Payloads over {DivertAboveBytes / 1024} KB go via a file.");
	}

	/// <summary>Postfix: swap a large snapshot for a handle after it has been written to a file.</summary>
	private static void AfterSerialize(ref byte[] __result)
	{
		try
		{
			// Null or small results stay as they are; a snapshot of exactly 409,600 bytes stays on
			// the pipe, because the test is strictly greater.
			if (__result == null || __result.Length <= DivertAboveBytes)
				return;

			var rawLength = __result.Length;
			// A fresh GUID per snapshot keeps file names unique, and the prefix and .gz suffix are
			// what CleanUpStaleFiles matches on.
			var path = Path.Combine(Path.GetTempPath(), FilePrefix + Guid.NewGuid().ToString("N") + ".gz");

			// Write and dispose first, so the size we report is what landed on disk.
			using (var output = File.Create(path))
			using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
				gzip.Write(__result, 0, __result.Length);

			var fileLength = new FileInfo(path).Length;
			// The digest covers the raw bytes, not the gzip file, so the receiver can only check
			// it after decompressing.
			var handle = BuildHandle(path, rawLength, Sha256(__result));

			// Swapped only once the file and handle both exist, so any earlier exception leaves
			// the original bytes in place for the fallback.
			__result = handle;
			_log($"Snapshot {rawLength / 1024} KB -> {fileLength / 1024} KB gzip, sent as a {handle.Length}-byte handle ({Path.GetFileName(path)}).");
		}
		catch (Exception ex)
		{
			// Fall back to the normal pipe rather than failing to serialize.
			_log("Could not divert the snapshot, falling back to the direct send: " + ex.Message);
		}
	}

	/// <summary>Prefix: expand a handle back into raw bytes before the game deserializes them.</summary>
	private static void BeforeDeserialize(ref byte[] bytes)
	{
		try
		{
			// A buffer without the magic is an ordinary snapshot and passes through unchanged.
			if (!TryReadHandle(bytes, out var path, out var rawLength, out var hash))
				return;

			if (!File.Exists(path))
				throw new FileNotFoundException(
					"The server wrote the snapshot to a file this client cannot see. " +
					"Server and client must run on the same machine as the same user.", path);

			byte[] raw;
			using (var input = File.OpenRead(path))
			using (var gzip = new GZipStream(input, CompressionMode.Decompress))
			using (var output = new MemoryStream(rawLength))
			{
				gzip.CopyTo(output);
				raw = output.ToArray();
			}

			// Checked before hashing, so a truncated or oversized file fails with a length
			// message.
			if (raw.Length != rawLength)
				throw new InvalidDataException($"Snapshot file is {raw.Length} bytes, expected {rawLength}.");

			// The handle names an arbitrary file, so never hand the game bytes we
			// have not verified against the digest in the handle itself.
			if (!CryptographicOperations.FixedTimeEquals(Sha256(raw), hash))
				throw new InvalidDataException("Snapshot file failed its hash check.");

			bytes = raw;
			_log($"Restored a {raw.Length / 1024} KB snapshot from {Path.GetFileName(path)}.");

			// Deleted only after a successful restore, so a failed check leaves the file behind
			// until the six-hour sweep.
			TryDelete(path);
		}
		catch (Exception ex)
		{
			_log("Snapshot restore failed: " + ex.Message);
			// Rethrown so DeserializeSnapshot never runs on the handle bytes.
			throw;
		}
	}

	/// <summary>
	/// Layout after the magic is an Int32 raw length, an Int32 digest length, the digest, then the
	/// path as a length-prefixed UTF-8 string. TryReadHandle must read the same fields in the same
	/// order.
	/// </summary>
	private static byte[] BuildHandle(string path, int rawLength, byte[] hash)
	{
		using var output = new MemoryStream();
		output.Write(Magic, 0, Magic.Length);

		// The stream is left open so it can still be copied out after disposing the writer has
		// flushed it.
		using (var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true))
		{
			writer.Write(rawLength);
			writer.Write(hash.Length);
			writer.Write(hash);
			writer.Write(path);
		}

		return output.ToArray();
	}

	private static bool TryReadHandle(byte[] bytes, out string path, out int rawLength, out byte[] hash)
	{
		path = "";
		rawLength = 0;
		hash = Array.Empty<byte>();

		// A handle needs at least one byte past the magic, so a buffer equal to the magic alone is
		// treated as a snapshot.
		if (bytes == null || bytes.Length <= Magic.Length)
			return false;

		for (var i = 0; i < Magic.Length; i++)
			if (bytes[i] != Magic[i])
				return false;

		// A truncated handle throws EndOfStreamException while reading, and BeforeDeserialize logs
		// and rethrows it.
		using var input = new MemoryStream(bytes, Magic.Length, bytes.Length - Magic.Length);
		using var reader = new BinaryReader(input, Encoding.UTF8);

		rawLength = reader.ReadInt32();
		hash = reader.ReadBytes(reader.ReadInt32());
		path = reader.ReadString();
		return true;
	}

	private static byte[] Sha256(byte[] data)
	{
		return SHA256.HashData(data);
	}

	private static void TryDelete(string path)
	{
		try { File.Delete(path); }
		catch (Exception ex) { _log($"Could not delete {Path.GetFileName(path)}: {ex.Message}"); }
	}

	/// <summary>
	/// Removes our own snapshot files older than six hours, left behind by a
	/// previous run.  Only touches names carrying our prefix.
	/// </summary>
	private static void CleanUpStaleFiles()
	{
		try
		{
			// Compared against UTC write times, so the six-hour window does not shift with the
			// local time zone.
			var cutoff = DateTime.UtcNow.AddHours(-6);
			foreach (var file in Directory.EnumerateFiles(Path.GetTempPath(), FilePrefix + "*.gz"))
			{
				if (File.GetLastWriteTimeUtc(file) < cutoff)
					TryDelete(file);
			}
		}
		catch (Exception ex) { _log($"Could not sweep stale snapshot files: {ex.Message}"); }
	}
}
