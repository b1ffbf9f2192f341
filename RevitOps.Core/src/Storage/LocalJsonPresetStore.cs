/*
 * Stores typed presets as JSON files under category subfolders of two roots: a user root and a
 * firm root. Every public method passes category and id through SanitizeSegment before building a
 * path, so each preset maps to one file named "<id>.json"; loads and deletes also take a listed id
 * that is a file's own name as it stands. Reads look at both roots, and the user
 * copy takes precedence. Saves and deletes touch only the user root, so firm files are never
 * changed through this class. Serialization goes through the source-generated RevitOpsJsonContext,
 * so only preset types registered there can be loaded or saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using RevitOps.Core.Abstractions;
using RevitOps.Core.Serialization;

namespace RevitOps.Core.Storage;

/// <summary>
/// Local-filesystem implementation of IExportPresetStore.
/// </summary>
public sealed class LocalJsonPresetStore : IExportPresetStore
{
    private readonly string _userRoot;
    private readonly string _firmRoot;

    /// <summary>
    /// Passing null for either root uses the per-user application-data folder or the machine-wide
    /// common application-data folder, so tests can point both roots at temporary directories.
    /// </summary>
    public LocalJsonPresetStore(string? userRoot = null, string? firmRoot = null)
    {
        _userRoot = userRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RevitOps", "Presets");

        _firmRoot = firmRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "RevitOps", "Policies");
    }

    public Task<IReadOnlyList<PresetDescriptor>> ListPresetsAsync(string category, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string safeCategory = SanitizeSegment(category);
        var byName = new Dictionary<string, PresetDescriptor>(StringComparer.OrdinalIgnoreCase);
        // Firm entries are collected first so that the user pass can overwrite them. An id found
        // in both roots, compared case-insensitively, is therefore listed once, as the
        // user-managed copy.
        CollectDirectory(Path.Combine(_firmRoot, safeCategory), safeCategory, isFirmManaged: true, target: byName);
        CollectDirectory(Path.Combine(_userRoot, safeCategory), safeCategory, isFirmManaged: false, target: byName);

        // Sorting by IsFirmManaged descending puts true before false, so firm presets come first,
        // each group ordered alphabetically.
        var results = byName.Values
            .OrderByDescending(d => d.IsFirmManaged)
            .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return Task.FromResult<IReadOnlyList<PresetDescriptor>>(results);
    }

    public async Task<TPreset?> LoadPresetAsync<TPreset>(string category, string presetId, CancellationToken cancellationToken = default)
        where TPreset : class
    {
        string safeCategory = SanitizeSegment(category);
        string userPath = Path.Combine(_userRoot, safeCategory, ResolveFileId(_userRoot, safeCategory, presetId) + ".json");
        string firmPath = Path.Combine(_firmRoot, safeCategory, ResolveFileId(_firmRoot, safeCategory, presetId) + ".json");

        // Lookup order is user, then firm, which matches the listing. A missing file in both roots
        // returns null rather than throwing.
        string? target = File.Exists(userPath) ? userPath : File.Exists(firmPath) ? firmPath : null;
        if (target is null)
        {
            return null;
        }

        return await ImportFromFileAsync<TPreset>(target, cancellationToken).ConfigureAwait(false);
    }

    public async Task SavePresetAsync<TPreset>(string category, string presetId, TPreset preset, CancellationToken cancellationToken = default)
        where TPreset : class
    {
        string safeCategory = SanitizeSegment(category);
        string safeId = SanitizeSegment(presetId);
        string dir = Path.Combine(_userRoot, safeCategory);
        Directory.CreateDirectory(dir);
        string finalPath = Path.Combine(dir, safeId + ".json");
        await ExportToFileAsync(preset, finalPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the user copy is deleted. If a firm file with the same id exists, later loads fall back
    /// to it and it reappears in listings.
    /// </summary>
    public Task<bool> DeletePresetAsync(string category, string presetId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string safeCategory = SanitizeSegment(category);
        string candidatePath = Path.Combine(_userRoot, safeCategory, ResolveFileId(_userRoot, safeCategory, presetId) + ".json");
        if (!File.Exists(candidatePath))
        {
            return Task.FromResult(false);
        }

        File.Delete(candidatePath);
        return Task.FromResult(true);
    }

    public async Task<TPreset?> ImportFromFileAsync<TPreset>(string filePath, CancellationToken cancellationToken = default)
        where TPreset : class
    {
        cancellationToken.ThrowIfCancellationRequested();
        JsonTypeInfo<TPreset> typeInfo = GetRequiredTypeInfo<TPreset>();
        // FileShare.Read lets other readers open the same preset while it is being deserialized.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var deserialized = await JsonSerializer.DeserializeAsync(stream, typeInfo, cancellationToken).ConfigureAwait(false);
        // A file containing the JSON literal null deserializes to null. That case is reported as
        // InvalidDataException, so callers only ever see null for a missing preset.
        if (deserialized is null)
        {
            throw new InvalidDataException($"Failed to deserialize {typeof(TPreset).Name} from '{filePath}'.");
        }
        return deserialized;
    }

    public async Task ExportToFileAsync<TPreset>(TPreset preset, string filePath, CancellationToken cancellationToken = default)
        where TPreset : class
    {
        cancellationToken.ThrowIfCancellationRequested();
        JsonTypeInfo<TPreset> typeInfo = GetRequiredTypeInfo<TPreset>();

        string? dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The temporary name is derived from the target path plus a random GUID, so it lands in
        // the same folder and concurrent writers do not collide. For example, "a.json" becomes
        // "a.json.<32 hex digits>.tmp".
        string tempPath = $"{filePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            string json = JsonSerializer.Serialize(preset, typeInfo);
            File.WriteAllText(tempPath, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            await Task.CompletedTask.ConfigureAwait(false);
            // File.Replace needs an existing destination, and File.Move fails if one exists, hence
            // the branch.
            if (File.Exists(filePath))
            {
                File.Replace(tempPath, filePath, destinationBackupFileName: null);
            }
            else
            {
                File.Move(tempPath, filePath);
            }
        }
        finally
        {
            // After a successful replace or move the temp file no longer exists. It is only still
            // present when an earlier step threw, and that cleanup error is swallowed so the
            // original exception propagates.
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { }
            }
        }
    }

    private static JsonTypeInfo<TPreset> GetRequiredTypeInfo<TPreset>() where TPreset : class
    {
        // GetTypeInfo returns metadata for the runtime type. A type missing from the context falls
        // through to NotSupportedException.
        if (RevitOpsJsonContext.Default.GetTypeInfo(typeof(TPreset)) is JsonTypeInfo<TPreset> typed)
        {
            return typed;
        }
        throw new NotSupportedException($"Type '{typeof(TPreset).FullName}' is not registered in RevitOpsJsonContext.");
    }

    private static void CollectDirectory(string directoryPath, string category, bool isFirmManaged, Dictionary<string, PresetDescriptor> target)
    {
        if (!Directory.Exists(directoryPath)) return;
        foreach (var file in Directory.EnumerateFiles(directoryPath, "*.json", SearchOption.TopDirectoryOnly))
        {
            // The file name without ".json" becomes both the id and the display name, and later
            // files with the same id replace earlier ones in target.
            string id = Path.GetFileNameWithoutExtension(file);
            var lastWrite = File.GetLastWriteTimeUtc(file);
            target[id] = new PresetDescriptor(
                Id: id,
                Name: id,
                Category: category,
                FilePath: file,
                IsFirmManaged: isFirmManaged,
                LastModifiedUtc: new DateTimeOffset(lastWrite, TimeSpan.Zero));
        }
    }

    /// <summary>
    /// The listing reports each file's own name as its id, and that name may hold a dot or another
    /// character that SanitizeSegment changes. An id that is already a single file name is used as
    /// it stands when that file exists in the root; any other id is sanitized.
    /// </summary>
    private static string ResolveFileId(string root, string safeCategory, string presetId)
    {
        string safeId = SanitizeSegment(presetId);
        return presetId.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && File.Exists(Path.Combine(root, safeCategory, presetId + ".json"))
            ? presetId
            : safeId;
    }

    /// <summary>
    /// Turns a caller-supplied name into a single path segment. Null, empty or whitespace input
    /// throws. Otherwise the value is trimmed, and every invalid file-name character and every dot
    /// becomes an underscore. For example, " ../x " becomes "___x", which keeps paths from escaping
    /// the root.
    /// </summary>
    private static string SanitizeSegment(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Identifier cannot be empty.", nameof(value));
        }
        char[] invalid = Path.GetInvalidFileNameChars();
        char[] cleaned = value.Trim().Select(c => invalid.Contains(c) || c == '.' ? '_' : c).ToArray();
        return new string(cleaned);
    }
}
