using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Windows;
using System.Windows.Data;
using System.Windows.Navigation;
using System.ComponentModel;
using System.Text;
using Arction.Wpf.Charting;

namespace DataVisualizerLib
{
    /// <summary>
	/// Represents a convenient base implementation of an application's About box window.
	/// <para>This class can be used to quickly create an about box for an application by overriding 
	/// its default style and providing application-specific branding.  The showstopper however is that
	/// this class relies on application's assembly's AssemblyInfo to initialize itself.</para>
	/// </summary>
	/// <remarks>
	/// The build version number is read from the "version.dat" file in the directory of this
	/// library.  If this file is not available, the version is taken from the application's
	/// assembly information.
	/// </remarks>
	public partial class AboutBox : Window
	{
		#region Constants

		/// <summary>
		/// These names must match public properties of the assembly attributes read by reflection
		/// in CalculatePropertyValue. A name that does not match yields an empty value, and the XML
		/// fallback is used instead.
		/// </summary>
		private const string propertyNameTitle		= "Title";
		private const string propertyNameDescription	= "Description";
		private const string propertyNameProduct	= "Product";
		private const string propertyNameCopyright	= "Copyright";
		private const string propertyNameCompany	= "Company";
		/// <summary>
		/// The paths must match the element names of the aboutProvider data in AboutBox.xaml. The
		/// Uri is read as an attribute of Link, not as an element.
		/// </summary>
		private const string xPathRoot				= "ApplicationInfo/";
		private const string xPathTitle				= xPathRoot + "Title";
		private const string xPathVersion			= xPathRoot + "Version";
		private const string xPathDescription		= xPathRoot + "Description";
		private const string xPathProduct			= xPathRoot + "Product";
		private const string xPathCopyright			= xPathRoot + "Copyright";
		private const string xPathCompany			= xPathRoot + "Company";
		private const string xPathLink				= xPathRoot + "Link";
		private const string xPathLinkUri			= xPathRoot + "Link/@Uri";
		#endregion

		private XmlDocument xmlDoc;

		/// <summary>
		/// Initializes a new modal instance of the <see cref="AboutBox"/> class.
		/// </summary>
		protected AboutBox()
		{	
			InitializeComponent();
		}

		public AboutBox(Window parent) 
			: this()
		{
			this.Owner = parent;
		}

		private void hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			// Only a non-empty URI is opened and marked handled. Otherwise the event is left for
			// other handlers.
			if (e.Uri != null && !string.IsNullOrEmpty(e.Uri.OriginalString))
			{
				Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
				e.Handled = true;
			}
		}

		#region Public Properties

		public string ProductTitle
		{
			get
			{
                return GetProductTitle(Assembly.GetEntryAssembly());
			}
		}

		public string Version
		{
			get
			{
				return GetBuildVersion();
			}
		}


		public string Product
		{
			get
			{
                return CalculatePropertyValue<AssemblyProductAttribute>(Assembly.GetEntryAssembly(), propertyNameProduct, xPathProduct);
			}
		}

		public string Copyright
		{
			get
			{
                return CalculatePropertyValue<AssemblyCopyrightAttribute>(Assembly.GetEntryAssembly(), propertyNameCopyright, xPathCopyright);
			}
		}

		public string Company
		{
			get
			{
                return CalculatePropertyValue<AssemblyCompanyAttribute>(Assembly.GetEntryAssembly(), propertyNameCompany, xPathCompany);
			}
		}

		public string LinkText
		{
			get
			{
				return GetLogicalResourceString(xPathLink);
			}
		}

		public string LinkUri
		{
			get
			{
				return GetLogicalResourceString(xPathLinkUri);
			}
		}

		public string Details
		{
			get
			{
                StringBuilder builder = new StringBuilder();
                // There is one line each for the entry assembly, this library, the DGI library and the
                // chart library, as "Title (file): Version x".
                builder.AppendLine(string.Format("{0} ({1}): Version {2}", this.ProductTitle, Path.GetFileName(Assembly.GetEntryAssembly().CodeBase), GetVersion(Assembly.GetEntryAssembly())));
                builder.AppendLine(string.Format("{0} ({1}): Version {2}", GetProductTitle(Assembly.GetExecutingAssembly()), Path.GetFileName(Assembly.GetExecutingAssembly().CodeBase), GetVersion(Assembly.GetExecutingAssembly())));

                Assembly thisAssembly = Assembly.GetExecutingAssembly();
                // The DGI library is expected in the same folder as this library, and its version comes
                // from the file version resource rather than assembly metadata.
                FileVersionInfo dgilibFile = FileVersionInfo.GetVersionInfo(Path.GetDirectoryName(thisAssembly.Location) + "\\" + "dgilib-adv-4.1.141.dll");
                builder.AppendLine(string.Format("{0} ({1}): Version {2}", dgilibFile.OriginalFilename, Path.GetFileName(dgilibFile.FileName), dgilibFile.FileVersion));

                Assembly lcrtAssembly = Assembly.GetAssembly(typeof(LightningChartUltimate));
				builder.AppendLine(string.Format("{0} ({1}): Version {2}", GetProductTitle(lcrtAssembly), Path.GetFileName(lcrtAssembly.CodeBase), GetVersion(lcrtAssembly)));
				// The trailing "\r\n" of the last AppendLine is removed, "\n" first and then "\r",
				// so the text box shows no empty last line.
				return builder.ToString().Trim('\n').Trim('\r');
			}
		}

        private string GetVersion(Assembly assembly)
		{
			string assemblyVersion = string.Empty;
            // An assembly name with no version falls back to the Version element of the about XML.
            Version version = assembly.GetName().Version;

			if (version != null)
			{
				assemblyVersion = version.ToString();
			}
			else
			{
				assemblyVersion = GetLogicalResourceString(xPathVersion);
			}

			return assemblyVersion;
		}

		private string GetProductTitle(Assembly assembly)
		{
            string productTitle = CalculatePropertyValue<AssemblyTitleAttribute>(assembly, propertyNameTitle, xPathTitle);

			if (string.IsNullOrEmpty(productTitle))
			{
                productTitle = Path.GetFileNameWithoutExtension(assembly.CodeBase);
			}

			return productTitle;
		}

		private string GetBuildVersion()
		{
			string currentAppDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); 
			string buildVersion = string.Empty;
				
			try
			{
				// The same trim order strips a trailing "\r\n". Any failure to read the file, such
				// as a missing or locked file, falls back to the entry assembly version.
				buildVersion = File.ReadAllText(currentAppDir + @"\version.dat").Trim('\n').Trim('\r');
			}


			catch (Exception)
			{
                return GetVersion(Assembly.GetEntryAssembly());
			}

			return buildVersion;
		}
		#endregion

		#region Protected Properties

        /// <summary>
        /// The document is looked up once and cached. If the resource is not found it stays null,
        /// the lookup is repeated on each access, and every lookup returns an empty string.
        /// </summary>
        protected virtual XmlDocument ResourceXmlDocument
		{
			get
			{
				// the XML document yet needs to be loaded?
				if (xmlDoc == null)
				{
					// get the canonical about box XML data provider declared in AboutBox.xaml
					// but used here to access the about box initialization data
					XmlDataProvider provider = TryFindResource("aboutProvider") as XmlDataProvider;

					if (provider != null)
					{
						xmlDoc = provider.Document;
					}
				}

				return xmlDoc;
			}
		}
		#endregion

		#region Private Methods

        private string CalculatePropertyValue<T> (Assembly assembly, string propertyName, string xpathQuery)
		{
			string val = string.Empty;
            // Inherited attributes are ignored, and only the first matching attribute is used.
            object[] attributes = assembly.GetCustomAttributes(typeof(T), false);

			if (attributes.Length > 0)
			{
                T title = ((T)(attributes[0]));
				PropertyInfo pinfo = title.GetType().GetProperty(propertyName,
					BindingFlags.Instance | BindingFlags.Public);

				if (pinfo != null)
				{
					val = pinfo.GetValue(attributes[0], null) as string;
				}
			}

			// no meta data attributes in assembly? 
			// revert to resource loader
			if (val == string.Empty)
			{
				val = GetLogicalResourceString(xpathQuery);
			}

			return val;
		}

		protected virtual string GetLogicalResourceString(string xpathQuery)
		{
			string val = string.Empty;
            XmlDocument aboutDoc = ResourceXmlDocument;

			if (aboutDoc != null)
			{
				XmlNode node = aboutDoc.SelectSingleNode(xpathQuery);

				if (node != null)
				{
					// "@Uri" selects an attribute, whose Value is used. Elements give their
					// concatenated inner text.
					if (node is XmlAttribute)
					{
						val = node.Value;
					}
					else
					{
						val = node.InnerText;
					}
				}
			}

			return val;
		}
		#endregion
	}
}
