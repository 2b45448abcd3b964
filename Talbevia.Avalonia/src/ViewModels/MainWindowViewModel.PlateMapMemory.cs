/*
 * Nested private records that hold one plate's remembered mapping state: file paths, metadata
 * mapping, class-completion settings, column choices, the feature-to-metadata join, gate settings
 * and manual well classes. A save request pairs one such document with its target path. Every
 * field is init-only, so a changed snapshot is made with a `with` copy rather than by editing in
 * place.
 */
using System.Collections.Immutable;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Talbevia.Core.Models;
using Talbevia.Avalonia.Mvvm;
using OpenCvSharp;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.IO.Compression;
using System.Xml.Serialization;

/// <summary>
/// Defines viewmodel for main window.
/// </summary>
namespace Talbevia.Avalonia.ViewModels;

/// <summary>
/// Represents main window view model.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{

    private sealed partial record MetadataPointerColumnTemplate;

    /// <summary>
    /// Positional record, so two requests with the same path and an equal document reference
    /// compare equal.
    /// </summary>
    private sealed record PlateMapMemorySaveRequest(string Path, PlateMapMemoryDocument Document);

    /// <summary>
    /// Strings default to empty and collections to Array.Empty, so a partly filled document holds
    /// no null strings or lists unless an initializer sets one.
    /// </summary>
    private sealed record PlateMapMemoryDocument
    {
        /// <summary>
        /// Fixed format tag kept with the data unless an initializer replaces it.
        /// </summary>
        public string SchemaVersion { get; init; } = "talbevia.plate_map_memory.v1";
        public string ProjectId { get; init; } = "";
        public string DatasetName { get; init; } = "";
        public string PlateId { get; init; } = "";
        public string PlatePath { get; init; } = "";
        public string ImageSearchFolderPath { get; init; } = "";
        public string MetadataFilePath { get; init; } = "";
        /// <summary>
        /// Both nullable members stay null when no mapping or class-completion definition is given.
        /// </summary>
        public MetadataMapping? MetadataMapping { get; init; }
        public MlClassCompleteDefinition? MlClassComplete { get; init; }
        public string MlClassCompleteAdditionalFiles { get; init; } = "";
        public string MlClassCompleteSelectedColumns { get; init; } = "";
        public string MlClassCompleteJoinKeys { get; init; } = "";
        public string MlClassCompleteDerivedColumns { get; init; } = "";
        /// <summary>
        /// Nested settings default to fresh instances, so reading Join or Gates needs no null check
        /// by default.
        /// </summary>
        public PlateMapMemoryColumns MetadataColumns { get; init; } = new();
        public PlateMapMemoryJoin Join { get; init; } = new();
        public PlateMapMemoryGateSettings Gates { get; init; } = new();
        public IReadOnlyList<PlateMapMemoryManualClass> ManualWellClasses { get; init; } = Array.Empty<PlateMapMemoryManualClass>();
        /// <summary>
        /// Taken from the local clock with its offset when the record is constructed.
        /// </summary>
        public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.Now;
    }

    private sealed record PlateMapMemoryColumns
    {
        public string PlateColumn { get; init; } = "";
        public string WellColumn { get; init; } = "";
        public string RowColumn { get; init; } = "";
        public string ColumnColumn { get; init; } = "";
        public string ClassLayoutColumn { get; init; } = "";
        public IReadOnlyList<string> GroupingColumns { get; init; } = Array.Empty<string>();
    }

    private sealed record PlateMapMemoryJoin
    {
        /// <summary>
        /// Unlike the other records, these four have no initializer and stay null unless set.
        /// </summary>
        public string FeaturePlateColumn { get; init; }
        public string FeatureWellColumn { get; init; }
        public string MetadataPlateColumn { get; init; }
        public string MetadataWellColumn { get; init; }
    }

    private sealed partial record PlateMapMemoryGateSettings
    {
        public PlateMapMemoryPrimaryGate? PrimaryHealthGate { get; init; }
        public IReadOnlyList<PlateMapMemoryHealthGateStep> HealthGateSteps { get; init; } = Array.Empty<PlateMapMemoryHealthGateStep>();
        /// <summary>
        /// Kept beside the step list, so an empty list and a true flag are distinct states;
        /// HasPopulationGateMemory does the same for PopulationGates.
        /// </summary>
        public bool HasHealthGateStepMemory { get; init; }
        public IReadOnlyList<PlateMapMemoryPopulationGate> PopulationGates { get; init; } = Array.Empty<PlateMapMemoryPopulationGate>();
        public bool HasPopulationGateMemory { get; init; }
    }
}
