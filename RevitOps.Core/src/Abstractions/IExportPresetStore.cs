/*
 * Defines a preset record and a storage contract that lists, loads, saves and deletes presets
 * addressed by a category plus an id, and moves presets to and from outside files. The generic
 * methods accept only reference types, so the caller picks the preset class at each call.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RevitOps.Core.Abstractions
{
    /// <summary>
    /// Lightweight descriptor containing preset metadata.
    /// </summary>
    public sealed record PresetDescriptor(
        string Id,
        string Name,
        string Category,
        string FilePath,
        bool IsFirmManaged,
        System.DateTimeOffset LastModifiedUtc);

    /// <summary>
    /// Abstracts preset storage.
    /// </summary>
    public interface IExportPresetStore
    {
        Task<IReadOnlyList<PresetDescriptor>> ListPresetsAsync(string category, CancellationToken cancellationToken = default);
        Task<TPreset> LoadPresetAsync<TPreset>(string category, string presetId, CancellationToken cancellationToken = default) where TPreset : class;
        /// <summary>
        /// Saving takes the same category and id pair that LoadPresetAsync reads by.
        /// </summary>
        Task SavePresetAsync<TPreset>(string category, string presetId, TPreset preset, CancellationToken cancellationToken = default) where TPreset : class;
        Task<bool> DeletePresetAsync(string category, string presetId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Imports a preset from an external file.
        /// </summary>
        Task<TPreset> ImportFromFileAsync<TPreset>(string filePath, CancellationToken cancellationToken = default) where TPreset : class;

        /// <summary>
        /// Exports a preset to an external file.
        /// </summary>
        Task ExportToFileAsync<TPreset>(TPreset preset, string filePath, CancellationToken cancellationToken = default) where TPreset : class;
    }
}
