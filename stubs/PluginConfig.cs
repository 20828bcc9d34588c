// Stand-in (working replacement) for the PluginConfig.API mod-settings library: only the types and
// members that src/ calls. Values are kept per field guid in "<configurator guid>.txt" inside
// BepInEx.Paths.ConfigPath, one "guid=value" line each. They are loaded when the configurator is
// created and saved whenever a field's value is set. Setting a value also fires onValueChange.
// Hosts and tests can list the menu via PluginConfigurator.All / ConfigPanel.fields and set a field
// from text with PluginConfigurator.SetByGuid.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PluginConfig.API
{
    public class PluginConfigurator
    {
        public static readonly List<PluginConfigurator> All = new List<PluginConfigurator>();
        public readonly string displayName, guid;
        public readonly ConfigPanel rootPanel;
        internal readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        internal readonly Dictionary<string, ConfigField> byGuid = new Dictionary<string, ConfigField>();

        PluginConfigurator(string displayName, string guid)
        {
            this.displayName = displayName; this.guid = guid;
            if (File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) stored[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            rootPanel = new ConfigPanel(this, displayName);
        }

        public static PluginConfigurator Create(string displayName, string guid)
        {
            var c = new PluginConfigurator(displayName, guid);
            All.Add(c);
            return c;
        }

        string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, guid + ".txt");

        internal void Save()
        {
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            File.WriteAllLines(FilePath, stored.Select(kv => kv.Key + "=" + kv.Value));
        }

        /// <summary>Parses text into the type of the field with this guid and sets its value, which
        /// saves it and fires onValueChange. Returns false if there is no such field or the text is invalid.</summary>
        public static bool SetByGuid(string guid, string text)
        {
            foreach (var c in All)
                if (c.byGuid.TryGetValue(guid, out var f)) return f.SetFromText(text.Trim());
            return false;
        }
    }

    public class ConfigField
    {
        public readonly PluginConfigurator configurator;
        public readonly ConfigPanel parentPanel;
        public readonly string displayName, guid;
        /// <summary>
        /// Nothing in this stub reads hidden, whereas the library leaves a hidden field out of its
        /// settings menu.
        /// </summary>
        public bool hidden;

        internal ConfigField(ConfigPanel parent, string displayName, string guid, PluginConfigurator owner = null)
        {
            parentPanel = parent; this.displayName = displayName; this.guid = guid;
            configurator = owner ?? parent.configurator;
            parent?.fields.Add(this);
            if (guid != null && !(this is ConfigPanel)) configurator.byGuid[guid] = this;
        }

        /// <summary>The current value as text (null for headers and panels).</summary>
        public virtual string valueText => null;
        internal virtual bool SetFromText(string text) => false;

        // Returns the stored text for this field's guid, or null if none is stored.
        protected string Load() => configurator.stored.TryGetValue(guid, out var s) ? s : null;
        protected void Store(string text) { configurator.stored[guid] = text; configurator.Save(); }
    }

    public class ConfigPanel : ConfigField
    {
        public readonly List<ConfigField> fields = new List<ConfigField>();
        internal ConfigPanel(PluginConfigurator owner, string name) : base(null, name, null, owner) { }
        public ConfigPanel(ConfigPanel parent, string name, string guid) : base(parent, name, guid) { }
    }
}

namespace PluginConfig.API.Decorators
{
    public class ConfigHeader : ConfigField
    {
        public string text;
        public int textSize;
        public UnityEngine.Color textColor = new UnityEngine.Color(1, 1, 1, 1);
        public ConfigHeader(ConfigPanel panel, string text, int textSize) : base(panel, text, null)
        { this.text = text; this.textSize = textSize; }
    }
}

namespace PluginConfig.API.Fields
{
    public class BoolField : ConfigField
    {
        public class BoolValueChangeEvent { public bool value; }
        public event Action<BoolValueChangeEvent> onValueChange;
        bool v;
        public BoolField(ConfigPanel panel, string label, string guid, bool defaultValue) : base(panel, label, guid)
        { v = bool.TryParse(Load(), out bool s) ? s : defaultValue; }
        public bool value
        {
            get => v;
            set { v = value; Store(valueText); onValueChange?.Invoke(new BoolValueChangeEvent { value = value }); }
        }
        public override string valueText => v ? "true" : "false";
        internal override bool SetFromText(string text)
        { if (!bool.TryParse(text, out bool s)) return false; value = s; return true; }
    }

    public class IntField : ConfigField
    {
        public class IntValueChangeEvent { public int value; }
        public event Action<IntValueChangeEvent> onValueChange;
        public int minimumValue = int.MinValue, maximumValue = int.MaxValue;
        public bool setToNearestValidValueOnUnvalidInput;
        int v;
        public IntField(ConfigPanel panel, string label, string guid, int defaultValue) : base(panel, label, guid)
        { v = int.TryParse(Load(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int s) ? s : defaultValue; }
        public int value
        {
            get => v;
            set { v = value; Store(valueText); onValueChange?.Invoke(new IntValueChangeEvent { value = value }); }
        }
        public override string valueText => v.ToString(CultureInfo.InvariantCulture);
        // Text input outside the limits is clamped if setToNearestValidValueOnUnvalidInput, else refused.
        internal override bool SetFromText(string text)
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int s)) return false;
            if (s < minimumValue || s > maximumValue)
            {
                if (!setToNearestValidValueOnUnvalidInput) return false;
                s = Math.Clamp(s, minimumValue, maximumValue);
            }
            value = s; return true;
        }
    }

    public class FloatField : ConfigField
    {
        public class FloatValueChangeEvent { public float value; }
        public event Action<FloatValueChangeEvent> onValueChange;
        public float minimumValue = float.MinValue, maximumValue = float.MaxValue;
        public bool setToNearestValidValueOnUnvalidInput;
        float v;
        public FloatField(ConfigPanel panel, string label, string guid, float defaultValue) : base(panel, label, guid)
        { v = TryParse(Load(), out float s) ? s : defaultValue; }
        public float value
        {
            get => v;
            set { v = value; Store(valueText); onValueChange?.Invoke(new FloatValueChangeEvent { value = value }); }
        }
        public override string valueText => v.ToString("R", CultureInfo.InvariantCulture);
        static bool TryParse(string text, out float s) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out s) && float.IsFinite(s);
        // Same limit handling as IntField.
        internal override bool SetFromText(string text)
        {
            if (!TryParse(text, out float s)) return false;
            if (s < minimumValue || s > maximumValue)
            {
                if (!setToNearestValidValueOnUnvalidInput) return false;
                s = Math.Clamp(s, minimumValue, maximumValue);
            }
            value = s; return true;
        }
    }

    public class EnumField<T> : ConfigField where T : struct, Enum
    {
        public class EnumValueChangeEvent { public T value; }
        public event Action<EnumValueChangeEvent> onValueChange;
        readonly Dictionary<T, string> displayNames = new Dictionary<T, string>();
        T v;
        public EnumField(ConfigPanel panel, string label, string guid, T defaultValue) : base(panel, label, guid)
        { v = TryParse(Load(), out T s) ? s : defaultValue; }
        public T value
        {
            get => v;
            set { v = value; Store(valueText); onValueChange?.Invoke(new EnumValueChangeEvent { value = value }); }
        }
        /// <summary>
        /// The display names are only stored here; valueText, SetFromText and the saved file all
        /// use the enum member's own name, whereas the library shows these names in the field's
        /// dropdown.
        /// </summary>
        public void SetEnumDisplayName(T item, string name) => displayNames[item] = name;
        public override string valueText => v.ToString();
        // Accepts a defined member name, ignoring case.
        static bool TryParse(string text, out T s) =>
            Enum.TryParse(text, true, out s) && Enum.IsDefined(typeof(T), s) && !char.IsDigit(text.TrimStart('-')[0]);
        internal override bool SetFromText(string text)
        { if (!TryParse(text, out T s)) return false; value = s; return true; }
    }
}
