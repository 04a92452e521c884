// Stand-in for the config part of the maker's Alloc8orStandardNatives library, written from what
// the mod calls: the document header types, the module base class, the parse policy, and
// OptionalConfigBridge, which reads a module's primary file and addon packs from beside its
// assembly with System.Text.Json, repairs them as the policy asks and hands them to the module.
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Alloc8orStandardNatives
{
    public enum ConfigDataMethod
    {
        Complete,
        AppendMissing,
        OverrideExisting
    }

    public enum DuplicateRulePolicy
    {
        AddonOverrides
    }

    public enum MergeMode
    {
        UpsertByIdentity
    }

    public abstract class ConfigDocumentBase
    {
        protected ConfigDocumentBase(string dataType, ConfigDataMethod method, int version)
        {
            DataType = dataType;
            DataMethod = method;
            Version = version;
        }

        public string DataType { get; set; }
        public ConfigDataMethod DataMethod { get; set; }
        public int Version { get; set; }
    }

    public static class ConfigDocumentHeader
    {
        public static void Ensure(ConfigDocumentBase document, string dataType, ConfigDataMethod method, int version)
        {
            document.DataType = dataType;
            document.DataMethod = method;
            document.Version = version;
        }
    }

    public sealed class ParseModifierPolicy
    {
        public string PrimaryFileName { get; set; }
        public string AddonFolderName { get; set; }
        public DuplicateRulePolicy DuplicatePolicy { get; set; }
        public string FilePattern { get; set; }
        public bool RecursiveFolderSearch { get; set; }
        public bool RepairOnInvalid { get; set; }
        public bool RepairOnMissingFields { get; set; }
        public bool RemoveUnknownFields { get; set; }
        public MergeMode MergeMode { get; set; }
    }

    public static class ParseModifierPolicyFactory
    {
        public static ParseModifierPolicy Addonable(string primaryFileName, string addonFolderName, DuplicateRulePolicy duplicatePolicy)
        {
            return new ParseModifierPolicy { PrimaryFileName = primaryFileName, AddonFolderName = addonFolderName, DuplicatePolicy = duplicatePolicy };
        }
    }

    /// <summary>
    /// A config module: its defaults, how it normalises and merges its documents, and where the
    /// result goes. The loader calls these; the module decides what they do.
    /// </summary>
    public abstract class ConfigModuleBase<T> where T : class
    {
        /// <summary>The module's name only labels it in the maker's logs, which this stand-in does not keep.</summary>
        protected ConfigModuleBase(string moduleName, string primaryDataType, ParseModifierPolicy policy)
        {
            PrimaryDataType = primaryDataType;
            Policy = policy;
        }

        public string PrimaryDataType { get; }
        public ParseModifierPolicy Policy { get; }
        /// <summary>The files are read from this assembly's folder.</summary>
        public abstract Assembly ModuleAssembly { get; }
        public abstract Type AddonType { get; }
        public abstract string AddonDataType { get; }

        public abstract T CreateDefault();
        public abstract T Normalize(T config);
        public abstract object NormalizeAddon(object addon, object currentConfig);
        public abstract T MergePrimary(T defaults, T primary);
        public abstract object MergeAddon(object current, object addon);
        public abstract void Apply(T config);
    }

    public static class OptionalConfigBridge
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            IgnoreReadOnlyProperties = true,
            Converters = { new JsonStringEnumConverter() }
        };
        private static readonly JsonNodeOptions Nodes = new JsonNodeOptions { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Applies the module's normalised defaults, then merges the primary file and the addon
        /// packs over them and applies the result. The config is optional: when reading fails,
        /// what was last applied stays in force.
        /// </summary>
        public static void ApplyDefaultThenTryLoad<T>(ConfigModuleBase<T> module) where T : class
        {
            T config = module.Normalize(module.CreateDefault());
            module.Apply(config);
            try
            {
                ParseModifierPolicy policy = module.Policy;
                string folder = Path.GetDirectoryName(module.ModuleAssembly.Location);
                string primaryPath = Path.Combine(folder, policy.PrimaryFileName);
                if (File.Exists(primaryPath))
                    config = module.MergePrimary(config, (T)Read(primaryPath, typeof(T), module.CreateDefault, policy));

                object current = config;
                string addonFolder = Path.Combine(folder, policy.AddonFolderName);
                if (Directory.Exists(addonFolder))
                {
                    string[] files = Directory.GetFiles(addonFolder, policy.FilePattern,
                        policy.RecursiveFolderSearch ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                    Array.Sort(files, StringComparer.Ordinal);
                    foreach (string file in files)
                    {
                        object addon = Read(file, module.AddonType, () => Activator.CreateInstance(module.AddonType), policy);
                        if ((addon as ConfigDocumentBase)?.DataType != module.AddonDataType) continue;
                        object pack = module.NormalizeAddon(addon, current);
                        if (pack != null) current = module.MergeAddon(current, pack);
                    }
                }
                module.Apply((T)current);
            }
            catch (Exception)
            {
                // What was last applied stays in force.
            }
        }

        /// <summary>
        /// Reads one document. A file that does not parse counts as the type's default document and
        /// is rewritten with it; one that lacks or adds properties is rewritten from what was read.
        /// </summary>
        private static object Read(string path, Type type, Func<object> createDefault, ParseModifierPolicy policy)
        {
            string text = File.ReadAllText(path);
            object document;
            try
            {
                document = JsonSerializer.Deserialize(text, type, Json) ?? throw new JsonException("The file holds no document.");
            }
            catch (JsonException)
            {
                document = createDefault();
                if (policy.RepairOnInvalid) File.WriteAllText(path, JsonSerializer.Serialize(document, type, Json));
                return document;
            }

            string written = JsonSerializer.Serialize(document, type, Json);
            JsonNode fileNode = JsonNode.Parse(text, Nodes);
            JsonNode writtenNode = JsonNode.Parse(written, Nodes);
            if ((policy.RepairOnMissingFields && Lacks(fileNode, writtenNode)) || (policy.RemoveUnknownFields && Lacks(writtenNode, fileNode)))
                File.WriteAllText(path, written);
            return document;
        }

        /// <summary>Whether some object in node, at any depth, lacks a property that its counterpart in full has.</summary>
        private static bool Lacks(JsonNode node, JsonNode full)
        {
            if (node is JsonObject nodeObject && full is JsonObject fullObject)
            {
                foreach (var property in fullObject)
                    if (!nodeObject.TryGetPropertyValue(property.Key, out JsonNode value) || Lacks(value, property.Value))
                        return true;
            }
            else if (node is JsonArray nodeArray && full is JsonArray fullArray)
            {
                for (int i = 0; i < Math.Min(nodeArray.Count, fullArray.Count); i++)
                    if (Lacks(nodeArray[i], fullArray[i]))
                        return true;
            }
            return false;
        }
    }
}
