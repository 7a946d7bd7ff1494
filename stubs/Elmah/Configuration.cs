// ELMAH replacement (stubs/), written from its callers in MiviLin.Elmah: the errorLog and errorFilter
// configuration sections, in the form the comments of LogSectionHandler.cs and FilterSectionHandler.cs show:
// <section assemblyQualifiedName="Type, Assembly"><param name="..." value="..." /></section>
using System;
using System.Collections;
using System.Configuration;
using System.Xml;
using Elmah.Assertions;

namespace Elmah
{
	/// <summary>
	/// Reads an errorLog section into a dictionary of its attributes and params.
	/// </summary>
	public class ErrorLogSectionHandler : IConfigurationSectionHandler
	{
		public virtual object Create(object parent, object configContext, XmlNode section)
		{
			Hashtable config = new Hashtable();
			foreach (XmlAttribute attribute in section.Attributes)
				config[attribute.Name] = attribute.Value;
			foreach (XmlNode param in section.SelectNodes("param"))
				config[param.Attributes["name"].Value] = param.Attributes["value"].Value;
			return config;
		}
	}

	/// <summary>
	/// Reads an errorFilter section: creates the assertion class it names with its params.
	/// </summary>
	public class ErrorFilterSectionHandler : IConfigurationSectionHandler
	{
		public virtual object Create(object parent, object configContext, XmlNode section)
		{
			// The assertion is the class named by assemblyQualifiedName; ELMAH builds its
			// assertion from the section's test element instead.
			IDictionary config = (IDictionary)new ErrorLogSectionHandler().Create(parent, configContext, section);
			return new ErrorFilterConfiguration((IAssertion)SimpleServiceProviderFactory.CreateFromConfig(config));
		}
	}

	public class ErrorFilterConfiguration
	{
		private readonly IAssertion _assertion;

		public ErrorFilterConfiguration(IAssertion assertion)
		{
			_assertion = assertion;
		}

		public IAssertion Assertion
		{
			get { return _assertion; }
		}
	}

	/// <summary>
	/// Creates the class a section's assemblyQualifiedName names, handing it the section's dictionary.
	/// </summary>
	public static class SimpleServiceProviderFactory
	{
		public static object CreateFromConfigSection(string sectionName)
		{
			IDictionary config = ConfigurationSettings.GetConfig(sectionName) as IDictionary;
			if (config == null)
				return null;

			return CreateFromConfig(config);
		}

		internal static object CreateFromConfig(IDictionary config)
		{
			Type type = Type.GetType((string)config["assemblyQualifiedName"], true);
			return Activator.CreateInstance(type, config);
		}
	}
}
