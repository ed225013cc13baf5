// Stand-in for the ThornClient.Core settings library: settings, their groups and interface hints. A
// setting changed through Value or SetValue (as the menu does when a player edits it) raises OnValueChanged;
// a number is held within its hints' Min and Max, as the menu's slider and field are.
using System;
using System.Globalization;

namespace ThornClient.Core.ConfigurableElements
{
    public sealed class InterfaceHints
    {
        public int Decimals { get; set; } = 2;

        public float Min { get; set; } = float.MinValue;

        public float Max { get; set; } = float.MaxValue;
    }

    public sealed class SettingGroup
    {
        public SettingGroup(string id, string name, string description)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public abstract class Setting
    {
        protected Setting(string key, string name, string description, SettingGroup group)
        {
            Key = key;
            Description = description;
            Group = group;
        }

        public string Key { get; }

        public string Description { get; }

        public SettingGroup Group { get; }

        public InterfaceHints Hints { get; set; }

        public abstract object BoxedValue { get; }

        /// <summary>Takes a value of the setting's type, or one that converts to it (text, a number, an enum name).</summary>
        public abstract void SetValue(object value);
    }

    public sealed class Setting<T> : Setting
    {
        private T value;

        public Setting(string key, string name, string description, T defaultValue, SettingGroup group)
            : base(key, name, description, group)
        {
            value = defaultValue;
        }

        public event Action<T> OnValueChanged;

        public T Value
        {
            get => value;
            set
            {
                if (Hints != null && (value is float || value is int))
                {
                    float number = Convert.ToSingle(value, CultureInfo.InvariantCulture);
                    value = (T)Convert.ChangeType(Math.Min(Math.Max(number, Hints.Min), Hints.Max), typeof(T), CultureInfo.InvariantCulture);
                }
                if (Equals(this.value, value))
                {
                    return;
                }
                this.value = value;
                OnValueChanged?.Invoke(value);
            }
        }

        public override object BoxedValue => value;

        public override void SetValue(object input)
        {
            if (input is T typed)
            {
                Value = typed;
            }
            else if (typeof(T).IsEnum)
            {
                Value = (T)(input is string text ? Enum.Parse(typeof(T), text, true) : Enum.ToObject(typeof(T), input));
            }
            else
            {
                Value = (T)Convert.ChangeType(input, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }
}
