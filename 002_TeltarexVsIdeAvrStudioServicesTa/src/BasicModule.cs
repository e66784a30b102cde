namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Teltarex.VsIde.AvrStudio.Utils;

    /// <summary>
    /// Module described by a file path, memory type and related properties.
    /// </summary>
    public class BasicModule : IModule
    {
        /// <summary>
        /// The dictionary is the only store behind every property; a key is present only while its
        /// value differs from the property's default.
        /// </summary>
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        /// <summary>
        /// Only these keys survive the dictionary constructor; any other entry passed in is
        /// dropped.
        /// </summary>
        private readonly List<string> propNames = new List<string> { pathPropName, memoryTypePropName, debugOnlyPropName, addressSpaceOffset };

        private const string pathPropName = "File";
        private const string memoryTypePropName = "MemoryType";
        private const string debugOnlyPropName = "EraseRule";
        private const string addressSpaceOffset = "AddressSpaceOffset";

        /// <summary>
        /// Initialize a new instance of the <see cref="BasicModule"/> class.
        /// </summary>
        /// <param name="path">File path.</param>
        /// <param name="memoryType">Memory type.</param>
        public BasicModule(string path, string memoryType)
        {
            this.Path = path;
            this.MemoryType = memoryType;
        }

        /// <summary>
        /// Initialize a new instance of the <see cref="BasicModule"/> class.
        /// </summary>
        /// <param name="props">Module properties.</param>
        public BasicModule(Dictionary<string, object> props)
        {
            // A null dictionary gives an empty module whose properties all read as their defaults.
            this.properties = props?.Where(pair => this.propNames.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value) ?? new Dictionary<string, object>();

            // String values are parsed so the getters' casts to int and ulong hold; a string that
            // does not parse throws out of the constructor.
            ParseIfString(this.properties, debugOnlyPropName, (s) => int.Parse(s));
            ParseIfString(this.properties, addressSpaceOffset, (s) => ulong.Parse(s));
        }

        /// <summary>
        /// Gets or sets path.
        /// </summary>
        public virtual string Path
        {
            get
            {
                return (string)this.properties.GetValueOrDefault(pathPropName, string.Empty);
            }

            set
            {
                PropertyUpdater(this.properties, pathPropName, value, string.Empty);
            }
        }

        /// <summary>
        /// Gets or sets memory type.
        /// </summary>
        public virtual string MemoryType
        {
            get
            {
                return (string)this.properties.GetValueOrDefault(memoryTypePropName, string.Empty);
            }

            set
            {
                PropertyUpdater(this.properties, memoryTypePropName, value, string.Empty);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether debug only.
        /// </summary>
        public virtual bool OnlyDebugSymbols
        {
            get
            {
                // Only the stored value 2 counts as true, so any other stored number reads as
                // false.
                return (int)(this.properties.GetValueOrDefault(debugOnlyPropName, 0)) == 2;
            }

            set
            {
                // False removes the entry instead of storing 0, keeping the dictionary free of
                // default values.
                PropertyUpdater(this.properties, debugOnlyPropName, value ? 2 : 0, 0);
            }
        }

        /// <summary>
        /// Gets or sets write offset
        /// </summary>
        public virtual UInt64 WriteOffset
        {
            get
            {
                // A boxed value of another numeric type, such as an int, would make this unboxing
                // cast throw.
                return (UInt64)(this.properties.GetValueOrDefault(addressSpaceOffset, 0UL));
            }

            set
            {
                PropertyUpdater(this.properties, addressSpaceOffset, value, 0UL);
            }
        }

        /// <summary>
        /// Convert module properties to dictionary format.
        /// </summary>
        /// <returns>Module properties in dictionary format.</returns>
        public Dictionary<string, object> ToPropertyDict()
        {
            // The live dictionary is returned, so changes made by the caller change this module.
            return this.properties;
        }

        /// <summary>
        /// Does nothing when the dictionary is null, the key is absent, or the value is not a
        /// string.
        /// </summary>
        public static void ParseIfString(Dictionary<string, object> props, string key, Func<string, object> parser)
        {
            var val = props?.GetValueOrDefault(key, null);
            if (val is string)
            {
                props[key] = parser((string)props[key]);
            }
        }

        /// <summary>
        /// Storing the default value removes the key instead, so a later getter sees the same
        /// default. Value must not be null, since Equals is called on it.
        /// </summary>
        private static void PropertyUpdater<T1>(Dictionary<string, object> props, string key, T1 value, T1 disabledValue)
        {
            if (!value.Equals(disabledValue))
            {
                props[key] = value;
            }
            else if (props.ContainsKey(key))
            {
                props.Remove(key);
            }
        }
    }
}
