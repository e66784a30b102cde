namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Controls.Primitives;
    using System.Xml.Linq;
    using EnvDTE;
    using Microsoft.VisualStudio.Shell;

    /// <summary>
    /// Implementation of <see cref="ObservableCollection{T}"/> for <see cref="IModule"/>s.
    /// Allows for serialization and deserialization of the structure
    /// (T implements IMemoryModuleProperty).
    /// Uses <see cref="List{T}"/> of T as the underlying PropertyList property type.
    /// This type is the dynamic Visual Studio property type object. Thus, properties
    /// are stored as a simple list of <see cref="Dictionary{string,Object}"/>s.
    /// 
    /// </summary>
    public class MemoryModules : ObservableCollection<IModule>
    {
        private readonly Func<Dictionary<string,object>, IModule> moduleFactory;
        
        /// <summary>
        /// Converts all IModules into a simple list of Dictionary.
        /// The result is suitable for putting in a dynamic Visual Studio property object.
        /// </summary>
        /// <returns>List of Dictionary with string keys and dynamic typed values. A dictionary is the property map of an IModule.</returns>
        public List<dynamic> ToPropertyList()
        {
            // Each module becomes its property dictionary, cast to dynamic so it fits a Visual
            // Studio property object.
            return (from module in this
                    let dictionary = module.ToPropertyDict()
                    select dictionary).Cast<dynamic>().ToList();
        }


        public MemoryModules(Func<Dictionary<string, object>, IModule> moduleFactory = null):this(new List<IModule>(), moduleFactory) { }
        public MemoryModules(IEnumerable<IModule> collection, Func<Dictionary<string, object>, IModule> moduleFactory = null): base(collection)
        {
            this.moduleFactory = moduleFactory;
            if (this.moduleFactory != null) return;

            // Without a factory, deserialized dictionaries become BasicModule instances.
            this.moduleFactory = dictionary => new BasicModule(dictionary);
        }

        /// <summary>
        /// converts MemoryModule collection into a string of xml with values
        /// </summary>
        /// <returns></returns>
        public string ToXmlString()
        {
            var modules = "";
            // Modules with an empty property dictionary are left out of the XML.
            foreach (var dictionaryInfo in from module in this
                                           select module.ToPropertyDict() into propDict
                                           where propDict.Count != 0
                                           select propDict)
            {
                // Each key becomes an element name, so keys must be valid XML names; values are
                // written through their string form.
                var xml = new XElement("Module", from pair in (Dictionary<string, object>) dictionaryInfo
                                                 select new XElement(pair.Key, pair.Value));
                modules += xml + "\r\n";
            }
            return modules;
        }
        public MemoryModules FromXmlString(string xmlString)
        {
            // The stored text is a sequence of Module elements with no single root, so one is
            // wrapped around it before parsing.
            xmlString = "<root>" + xmlString + "</root>";
            var doc = XElement.Parse(xmlString);

            foreach (var xe in doc.Elements())
            {
                // All values come back as strings, whatever type they had when saved; a repeated
                // child name throws in ToDictionary.
                var dict = 
                    xe.Elements().ToDictionary(
                    el => el.Name.LocalName, 
                    el => el.Value as object);

                // Modules are appended to this collection, not replacing what is already in it.
                this.Add(moduleFactory(dict));
            }
            return this;
        }
    }
}
