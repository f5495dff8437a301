namespace FenroNor.PlantToolsLogWatcher.Core.Sources;

using System.Text.RegularExpressions;
using Model;

/// <summary>
/// Classifies the log files PlantTools writes.
/// </summary>
/// <remarks>
/// A pure file-name check only: no I/O. The accepted shape is
/// <c>&lt;Tool&gt;_Log.txt</c>, optionally followed by <c>.&lt;n&gt;</c> for a rotated
/// generation. A leading <c>_</c> marks a fallback log and a trailing <c>_Exe</c> on the
/// tool name marks a standalone (EXE-mode) log; the two may co-occur.
/// </remarks>
public static class LogFileNaming
{
	/// <summary>
	/// Highest rotation index accepted. Anything beyond it is treated as unrecognised
	/// rather than as an index.
	/// </summary>
	public const int MaxRotationIndex = 25;

	/// <summary>Suffix giving a tool's <b>standalone</b> (EXE-mode) log its own family.</summary>
	private const string ExeSuffix = "_Exe";

	/// <summary>
	/// Greedy tool group with a literal "_Log.txt" anchor: "A_Log.txt_Log.txt" gives tool
	/// "A_Log.txt". Up to three digits are matched so that ".100" still matches and is then
	/// rejected by the range check.
	/// </summary>
	private static readonly Regex NameRegex = new(
		// Anchored at both ends; the optional numeric suffix marks a rotated generation.
		@"^(?<tool>.+)_Log\.txt(?:\.(?<n>\d{1,3}))?$",
		RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);

	/// <summary>True when the file name is a PlantTools log this app can watch.</summary>
	public static bool IsSupportedLogFile(string path) => TryParse(path, out _, out _);

	/// <summary>
	/// Parses a full path or bare file name into its tool and rotation index.
	/// </summary>
	/// <param name="path">Path or file name. Only the final segment is inspected.</param>
	/// <param name="tool">
	/// Receives the tool identity, or null when the name is not a supported log.
	/// </param>
	/// <param name="rotationIndex">
	/// 0 for the live log, 1..<see cref="MaxRotationIndex"/> for a rotated generation
	/// named <c>&lt;Tool&gt;_Log.txt.&lt;n&gt;</c>; -1 when parsing fails.
	/// </param>
	public static bool TryParse(string path, out ToolRef? tool, out int rotationIndex)
	{
		tool = null;
		rotationIndex = -1;

		if(string.IsNullOrWhiteSpace(path))
		{
			return false;
		}

		var file = Path.GetFileName(path);
		var match = NameRegex.Match(file);
		if(!match.Success)
		{
			return false;
		}

		var raw = match.Groups["tool"].Value;
		if(raw.Length == 0)
		{
			return false;
		}

		var rotation = 0;
		if(match.Groups["n"].Success)
		{
			// Rejects ".0" and anything above MaxRotationIndex, e.g. "Tool_Log.txt.26" is not a
			// supported log at all.
			if(
				!int.TryParse(match.Groups["n"].Value, out rotation) ||
				rotation < 1 || rotation > MaxRotationIndex)
			{
				return false;
			}
		}

		// --- Strip the two orthogonal qualifiers ---
		//
		// `_Exe` and a leading `_` are independent and may co-occur.

		var isFallback = raw[0] == '_';
		if(isFallback)
		{
			// Every leading underscore is removed, so "__Tool" and "_Tool" parse to the same
			// fallback tool Id.
			raw = raw.TrimStart('_');
			if(raw.Length == 0)
			{
				return false; // Tool name was only underscores.
			}
		}

		var isStandaloneExe =
			raw.EndsWith(ExeSuffix, StringComparison.OrdinalIgnoreCase);
		if(isStandaloneExe)
		{
			// Only one "_Exe" is stripped: "Tool_Exe_Exe" gives Id "Tool_Exe" flagged standalone.
			raw = raw[..^ExeSuffix.Length];
			// "_Exe" alone as a tool name ends up here and is rejected.
			if(raw.Length == 0)
			{
				// Defensive: nothing left once the suffix is removed.
				return false;
			}
		}

		tool = new ToolRef
		{
			Id = raw,
			IsStandaloneExe = isStandaloneExe,
			IsFallback = isFallback,
		};

		rotationIndex = rotation;
		return true;
	}

	/// <summary>
	/// Key for grouping <b>displayed</b> families - tree, sources list, chart picker.
	/// A standalone <c>_Exe</c> log, a fallback log and the ordinary log of the same
	/// tool each get their own key, so they appear as separate rows.
	/// </summary>
	/// <remarks>
	/// Built from the tool id plus its flags: <c>_Exe</c> is appended for a standalone
	/// log and <c>_</c> is prefixed for a fallback log.
	/// </remarks>
	public static string GetFamilyKey(ToolRef tool)
	{
		if(tool is null) throw new ArgumentNullException(nameof(tool));

		// Reverses the stripping in TryParse, e.g. "_Pump_Exe_Log.txt" gives key "_Pump_Exe".
		// Because several leading underscores collapse to one, "__Pump" and "_Pump" share a key.
		var key = tool.Id;
		if(tool.IsStandaloneExe)
		{
			key += ExeSuffix;
		}

		if(tool.IsFallback)
		{
			// The underscore is prefixed after appending the suffix, so a key built from a parsed
			// name reads like the name's tool part.
			key = "_" + key;
		}

		return key;
	}
}
