/*
 * xUnit checks of XmlConfig and the configuration helpers around it: typed getters with defaults,
 * references to other nodes and files, encrypted values, creating objects from XML, writing back
 * and saving, XPath building, reload on change, string resources, app settings, Property and
 * SimpleConfigurationFactory. Widget is the configuration object used throughout: it reads its
 * color from the section it is given and writes it back into a section obtained from a factory.
 * Files are written into a TempDir; other cases load an XmlDocument directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using RALLAVIO.Common;
using RALLAVIO.Configuration;
using RALLAVIO.Configuration.Settings;
using RALLAVIO.Security.Cryptography;
using RALLAVIO.Security.Cryptography.Symmetric;
using Xunit;
using BackendTests;

namespace BackendTests
{
/// <summary>
/// Enum read by the GetEnum checks.
/// </summary>
public enum Shade { Light, Dark }

/// <summary>A configuration object of the tests, written back through a factory.</summary>
public class Widget : IWritableConfigurationObject
{
	/// <summary>
	/// Written out as the element's id attribute by SimpleConfigurationFactory.
	/// </summary>
	public string Id { get; set; }
	public string Color;

	/// <summary>
	/// Gets either initialization_section or configuration_section, depending on the XML, and reads
	/// its color child relative to that element; the color stays null when the child is missing.
	/// </summary>
	public void Initialize(XmlElement section)
	{
		Color = new XmlConfig(section).GetString("color", null);
	}

	/// <summary>
	/// The color element is created from the section's own document, because AppendChild throws
	/// when a node comes from another XmlDocument; the factory decides the section's element name.
	/// </summary>
	public XmlElement GetConfigurationSection(IConfigurationObjectFactory factory)
	{
		XmlElement section = factory.GetEmptyConfigurationSectionElement();
		XmlElement color = section.OwnerDocument.CreateElement("color");
		color.InnerText = Color;
		section.AppendChild(color);
		return section;
	}
}
}

public class ConfigurationTests
{
	/// <summary>
	/// The assembly path goes into XML assembly attributes, so XmlConfig loads Widget by file path.
	/// </summary>
	static readonly string TestAssembly = typeof(Widget).Assembly.Location;

	[Fact]
	public void TypedGettersReadAMixedCaseFileWithDefaultsAndArrays()
	{
		using (TempDir dir = new TempDir())
		{
			// Mixed-case file name; each element below serves one getter, and the values attribute
			// lists the enum names that element allows.
			string file = dir.Write("MyConfig.xml", @"<configuration>
  <name> text </name><count>42</count><big>5000000000</big><ratio>2.5</ratio><flag>true</flag>
  <when>2001-02-03 04:05:06</when><span>01:02:03</span><letter>x</letter>
  <shade values='Light, Dark'>Dark</shade><bad_shade values='Light'>Dark</bad_shade>
  <list><v>1</v><v>2</v><v>3</v></list>
  <pairs><pair id='host'>srv</pair><pair name='port'>80</pair></pairs>
  <curve><point argument='1'>10</point><point argument='2'>20</point></curve>
  <dict><a>1</a><b>2</b></dict>
</configuration>");
			XmlConfig config = new XmlConfig(file);
			Assert.Equal(file, config.ConfigFile);
			// Text is returned as stored, surrounding spaces included.
			Assert.Equal(" text ", config.GetString("/configuration/name"));
			Assert.Equal("none", config.GetString("/configuration/missing", "none"));
			// A missing node with no default throws a plain Exception.
			Assert.Throws<Exception>(() => config.GetString("/configuration/missing"));
			Assert.Equal(42, config.GetInt("/configuration/count"));
			Assert.Equal(7, config.GetInt("/configuration/missing", 7));
			Assert.Equal(5000000000L, config.GetLong("/configuration/big"));
			Assert.Equal(2.5, config.GetDouble("/configuration/ratio"));
			Assert.True(config.GetBoolean("/configuration/flag"));
			Assert.Equal(new DateTime(2001, 2, 3, 4, 5, 6), config.GetDateTime("/configuration/when"));
			Assert.Equal(new TimeSpan(1, 2, 3), config.GetTimeSpan("/configuration/span"));
			Assert.Equal(TimeSpan.Zero, config.GetTimeSpan("/configuration/missing", TimeSpan.Zero));
			Assert.Equal('x', config.GetChar("/configuration/letter"));
			Assert.Equal(Shade.Dark, config.GetEnum<Shade>("/configuration/shade"));
			Assert.Equal(Shade.Light, config.GetEnum("/configuration/missing", Shade.Light));
			// Dark is a valid Shade but is not listed in this element's values attribute, so it is
			// rejected.
			Assert.Throws<Exception>(() => config.GetEnum<Shade>("/configuration/bad_shade"));
			Assert.Equal("Dark", config.GetEnumString("/configuration/shade"));
			// GetInts and GetLongs read every node the path matches; GetStringArray reads the
			// children of the single element named.
			Assert.Equal(new[] { 1, 2, 3 }, config.GetInts("/configuration/list/v"));
			Assert.Equal(new[] { 1L, 2, 3 }, config.GetLongs("/configuration/list/v"));
			Assert.Equal(new[] { "1", "2", "3" }, config.GetStringArray("/configuration/list"));
			Assert.Null(config.GetStringArray("/configuration/none", null));

			// The pair name comes from either an id or a name attribute, and the value from the
			// text.
			NameValuePair[] pairs = config.GetNameValuePairs("/configuration/pairs/pair");
			Assert.Equal(new NameValuePair("host", "srv"), pairs[0]);
			Assert.Equal(new NameValuePair("port", "80"), pairs[1]);
			// Argument comes from the attribute and FunctionValue from the text.
			FunctionPoint[] points = config.GetFunctionPoints("/configuration/curve/point");
			Assert.Equal(2.0, points[1].Argument);
			Assert.Equal(20.0, points[1].FunctionValue);
			// The wildcard selects the children, keyed by element name.
			Dictionary<string, string> dict = config.GetDictionary("/configuration/dict/*");
			Assert.Equal("2", dict["b"]);
			Assert.True(config.SettingExists("/configuration/dict"));
			Assert.False(config.NodeExists("/configuration/nothing"));
		}
	}

	[Fact]
	public void ReferencesLeadToAnotherNodeAndAnotherFile()
	{
		using (TempDir dir = new TempDir())
		{
			string other = dir.Write("Other.xml", "<shared><db>remote</db></shared>");
			// An element holding only an xpath attribute stands for the node it points to; with a
			// file attribute too, the path is looked up in that other file.
			string file = dir.Write("Main.xml", "<configuration><local>here</local>" +
				"<same xpath='/configuration/local'/><far file='" + other + "' xpath='/shared/db'/>" +
				"<many xpath='/configuration/local | /configuration/same'/></configuration>");
			XmlConfig config = new XmlConfig(file);
			Assert.Equal("here", config.GetString("/configuration/same"));
			Assert.Equal("remote", config.GetString("/configuration/far"));
			// A union in the xpath attribute brings back every matched node, here two.
			Assert.Equal(2, config.GetNodes("/configuration/many").Count);
		}
	}

	[Fact]
	public void EncryptedValuesUseAKeyFileMadeByCreateCryptoKeyFile()
	{
		using (TempDir dir = new TempDir())
		{
			// Writes a key file named after the second argument with a .key extension in the
			// folder.
			XmlConfig.CreateCryptoKeyFile(dir.Path, "MyKey");
			string key = dir["MyKey.key"];
			Assert.True(File.Exists(key));

			XmlConfig config = new XmlConfig();
			// Registers the key file under the id k1; Add calls that pass k1 store their values
			// encrypted.
			config.AddCryptoKey("k1", key);
			config.AddStringElement("/configuration", "secret", "p@ss word", "k1");
			config.AddNameValuePair("/configuration", new NameValuePair("srv", "db1"), "k1");
			config.AddStringArray("/configuration", "secrets", new[] { "a", "b" }, "k1");
			config.Save(dir["Secret.xml"]);

			// The plaintext must not appear in the saved file.
			Assert.DoesNotContain("p@ss word", File.ReadAllText(dir["Secret.xml"]));
			// Loaded with no AddCryptoKey call, yet it still decrypts, so the saved file itself
			// identifies the key.
			XmlConfig again = new XmlConfig(dir["Secret.xml"]);
			Assert.Equal("p@ss word", again.GetString("/configuration/secret"));
			Assert.Equal(new[] { "a", "b" }, again.GetStringArray("/configuration/secrets"));
			// AddNameValuePair stored the pair as a pair element, which is addressed here.
			again.SetNameValuePair("/configuration/pair", "srv", "db2");
			Assert.Equal(new NameValuePair("srv", "db2"), again.GetNameValuePair("/configuration/pair"));
			// Overwriting an encrypted value and reading it back must give the new text.
			again.SetString("/configuration/secret", "changed");
			Assert.Equal("changed", again.GetString("/configuration/secret"));
		}
	}

	[Fact]
	public void ObjectsAreCreatedFromConfiguration()
	{
		XmlDocument doc = new XmlDocument();
		// Shows the forms an object element can take: assembly and class as attributes or as child
		// elements, the section as initialization_section or configuration_section, a reference
		// element holding only an xpath, and a mapped element whose class comes from a map.
		doc.LoadXml(string.Format(@"<configuration>
  <widget id='w1' assembly='{0}' class='BackendTests.Widget'><initialization_section><color>red</color></initialization_section></widget>
  <widget id='w2'><assembly>{0}</assembly><class>BackendTests.Widget</class><configuration_section><color>blue</color></configuration_section></widget>
  <mapped><color>green</color></mapped>
  <classes><mapped assembly='{0}' class='BackendTests.Widget'/></classes>
  <ref xpath='/configuration/widget[@id=""w2""]'/>
</configuration>", TestAssembly));
		XmlConfig config = new XmlConfig(doc);
		Assert.Equal("red", config.GetObject<Widget>("/configuration/widget[@id='w1']").Color);
		Assert.Equal("blue", config.GetObject<Widget>("/configuration/widget[@id='w2']").Color);
		Assert.Equal("blue", config.GetObject<Widget>("/configuration/ref").Color);
		// The second path names a class map; an element without its own class is matched there by
		// element name, so mapped becomes a Widget.
		Assert.Equal("green", config.GetObject<Widget>("/configuration/mapped", "/configuration/classes").Color);
		// All matches come back in document order.
		Assert.Equal(new[] { "red", "blue" }, config.GetObjects<Widget>("/configuration/widget").ConvertAll(w => w.Color));
		// The untyped call creates the first element the path matches.
		Assert.Equal("red", ((Widget)config.GetConfigObject("/configuration/widget")).Color);
		Assert.Null(config.GetObject<Widget>("/configuration/none", (Widget)null));
		// color has no entry in the class map, so creation fails with an Exception.
		Assert.Throws<Exception>(() => config.GetObject<Widget>("/configuration/mapped/color", "/configuration/classes"));
	}

	[Fact]
	public void WriteBackSavesAndReadsAgain()
	{
		using (TempDir dir = new TempDir())
		{
			string file = dir["Written.xml"];
			// OpenOrCreate starts an empty document for a file that does not yet exist.
			XmlConfig config = new XmlConfig(file, XmlConfig.eConfigOpenMode.OpenOrCreate);
			// Asking for the existing root returns that same node instead of adding one.
			Assert.Same(config.Root, config.CreateElement("/configuration"));
			// The missing db element is created on the way; a second call adds a sibling conn, and
			// "a<b" is escaped on save and read back intact.
			config.AddStringElement("/configuration/db", "conn", "first");
			config.AddStringElement("/configuration/db", "conn", "a<b");
			// An existing match is returned, so no second db element appears.
			Assert.Equal("db", config.CreateElement("//db").Name);
			config.AddStringAttribute("/configuration/db", "kind", "sql");
			config.AddStringArray("/configuration", "items", new[] { "1", "2" });
			// Set replaces the whole array, so only "3" remains; the named overload uses item as
			// the element name of each entry.
			config.SetStringArray("/configuration/items", new[] { "3" });
			config.AddStringArray("/configuration", "named", "item", new[] { "1", "2" }, null);
			config.SetStringArray("/configuration/named", "item", new[] { "3" });
			config.AddNameValuePair("/configuration", "host", "srv");
			config.SetNameValuePair("/configuration/pair", "host", "new");
			// Written through the Widget's GetConfigurationSection under a new widget element.
			config.AddConfigObject("/configuration/objects", new Widget { Id = "w", Color = "teal" }, "widget");
			// Saves to the file given at construction.
			config.Save();

			XmlConfig again = new XmlConfig(file);
			Assert.Equal(new[] { "first", "a<b" }, again.GetStrings("/configuration/db/conn"));
			Assert.Equal("sql", again.GetString("/configuration/db/@kind"));
			Assert.Equal(new[] { "3" }, again.GetStringArray("/configuration/items"));
			Assert.Equal(new[] { "3" }, again.GetStringArray("/configuration/named"));
			Assert.Equal("new", again.GetNameValuePair("/configuration/pair").Value);
			Assert.Equal("teal", again.GetObject<Widget>("/configuration/objects/widget").Color);

			// Attribute values pass through the same setters and getters as elements; the
			// ampersand is escaped on write.
			again.SetString("/configuration/db/@kind", "a&b");
			Assert.Equal("a&b", again.GetString("/configuration/db/@kind"));
			again.Delete("/configuration/db/@kind");
			Assert.False(again.NodeExists("/configuration/db/@kind"));
			again.Delete("/configuration/items");
			again.DeleteNode("/configuration/named");
			Assert.False(again.NodeExists("/configuration/items") || again.NodeExists("/configuration/named"));
			// Delete and DeleteNode both remove the node, but DeleteNode on a node that is gone
			// throws ArgumentException.
			Assert.Throws<ArgumentException>(() => again.DeleteNode("/configuration/named"));
		}
	}

	[Fact]
	public void XPathsPlaceEveryStepOfTheNode()
	{
		using (TempDir dir = new TempDir())
		{
			XmlConfig config = new XmlConfig(dir.Write("Paths.xml", "<configuration><groups><group><item>a</item><item>b</item></group>" +
				"<group><item>c</item><item>d</item></group></groups><hosts><host/><other/><host/></hosts></configuration>"));
			XmlNode d = config.GetNode("/configuration/groups/group[2]/item[2]");
			// GetXPath gives each step by name with its position among same-named siblings: the
			// second group and its second item.
			Assert.Equal("/configuration/groups/group[position() = 2]/item[position() = 2]", config.GetXPath(d));
			XmlNode host = config.GetNode("/configuration/hosts/host[2]");
			// GetXPathEnum counts among all element siblings: hosts is the second child of
			// configuration, and the second host is the third child of hosts (host, other, host),
			// so it gets position 3.
			Assert.Equal("/*[position() = 1]/*[position() = 2]/*[position() = 3]", config.GetXPathEnum(host));
			// The generated path selects the same node again.
			Assert.Same(host, config.GetNode(config.GetXPathEnum(host)));
			Assert.Equal("/*[position() = 1]", config.GetXPathEnum(config.Root));
		}
	}

	[Fact]
	public void AWatchedFileIsReloadedWhenItChanges()
	{
		using (TempDir dir = new TempDir())
		{
			string file = dir.Write("Watched.xml", "<configuration><value>1</value></configuration>");
			// true turns on watching; the config is disposed at the end of the block.
			using (XmlConfig config = new XmlConfig(file, true))
			{
				ManualResetEvent changed = new ManualResetEvent(false);
				// The signal is set only when the reloaded value is 2, so an earlier notification
				// does not end the wait.
				config.ConfigurationChanged += () => { if (config.GetString("/configuration/value", null) == "2") changed.Set(); };
				Thread.Sleep(300);
				File.WriteAllText(file, "<configuration><value>2</value></configuration>");
				Assert.True(changed.WaitOne(10000));
				Assert.Equal("2", config.GetString("/configuration/value"));
			}
		}
	}

	[Fact]
	public void StringResourcesFallBackToTheDefaultValue()
	{
		using (TempDir dir = new TempDir())
		{
			// One resource with a default_value and one version-specific value.
			string file = dir.Write("ResourceDefinitions.xml", @"<configuration><string_resources>
  <string resource_id='greet'><default_value>Hello {0}</default_value><value version='fr'>Bonjour {0}</value></string>
</string_resources></configuration>");
			XmlConfig config = new XmlConfig(file);
			Assert.Equal("Bonjour {0}", config.GetStringResource("greet", "fr"));
			// A version with no entry falls back to default_value.
			Assert.Equal("Hello {0}", config.GetStringResource("greet", "de"));
			Assert.Equal("Hello {0}", config.GetDefaultStringResource("greet"));
			// The object array fills the {0} placeholders of the chosen text.
			Assert.Equal("Bonjour Ann", config.GetStringResource("greet", "fr", new object[] { "Ann" }));
			Assert.Equal("none", config.GetStringResource("other", "fr", "none"));

			// Bound to a version at construction; the two-key indexer asks for another version and
			// the three-key indexer adds a default for unknown ids.
			XmlDefinitions defs = new XmlDefinitions(file, "fr");
			Assert.Equal("Bonjour {0}", defs["greet"]);
			Assert.Equal("Hello {0}", defs["greet", "default"]);
			Assert.Equal("fallback", defs["missing", "fr", "fallback"]);
			Assert.Equal("Hello Bo", new StringResources(file)["greet", "Bo"]);
			// For a file that does not exist, the lookup throws.
			Assert.Throws<Exception>(() => new XmlDefinitions(dir["none.xml"])["greet"]);
		}
	}

	[Fact]
	public void AppConfigReadsTheProgramsAppSettings()
	{
		// Reads the appSettings of the test host's own configuration file, which has to define
		// test_setting and test_number.
		Assert.Equal("from app.config", AppConfig.GetString("test_setting"));
		Assert.Equal(12, AppConfig.GetInt("test_number"));
		Assert.Equal(3, AppConfig.GetInt("missing_number", 3));
		Assert.Throws<Exception>(() => AppConfig.GetString("missing_setting"));
	}

	[Fact]
	public void PropertyGetsAddsSetsAndDeletesThroughItsConverters()
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml("<configuration><size>3</size><sizes><v>1</v><v>2</v></sizes></configuration>");
		RijndaelProvider provider = new RijndaelProvider();
		Dictionary<string, ICryptoProvider> providers = new Dictionary<string, ICryptoProvider> { { "k", provider } };
		// The converters build an element, build an attribute, and parse a node; the provider
		// dictionary resolves the crypto_key_ref attribute of encrypted nodes.
		Property<int> property = new Property<int>(
			value => { XmlElement e = doc.CreateElement("int"); e.InnerText = value.ToString(); return e; },
			value => { XmlAttribute a = doc.CreateAttribute("int"); a.Value = value.ToString(); return a; },
			node => int.Parse(node.InnerText),
			doc, providers);

		Assert.Equal(3, property.GetValue("/configuration/size"));
		Assert.Equal(9, property.GetValue("/configuration/none", 9));
		Assert.Equal(new[] { 1, 2 }, property.GetValues("/configuration/sizes/v"));
		// GetValues parses each matched node; GetValueArray parses the children of one element.
		Assert.Equal(new[] { 1, 2 }, property.GetValueArray("/configuration/sizes"));
		Assert.Null(property.GetValueArray("/configuration/none", null));

		// The converters name their nodes int, yet the values are read back as count and @width,
		// so the name passed to the Add call decides the stored node's name.
		property.AddValueElement("/configuration/added", "count", 5);
		property.AddValueAttribute("/configuration/added", "width", 6);
		property.AddValueArray("/configuration/list", "item", new[] { 7, 8 });
		Assert.Equal(5, property.GetValue("/configuration/added/count"));
		Assert.Equal(6, property.GetValue("/configuration/added/@width"));
		Assert.Equal(new[] { 7, 8 }, property.GetValueArray("/configuration/list"));

		property.SetValue("/configuration/size", 4);
		property.SetValue("/configuration/added/@width", 10);
		// Replaces all children of sizes with one v element.
		property.SetValueArray("/configuration/sizes", "v", new[] { 11 });
		Assert.Equal(4, property.GetValue("/configuration/size"));
		Assert.Equal(10, property.GetValue("/configuration/added/@width"));
		Assert.Equal(new[] { 11 }, property.GetValueArray("/configuration/sizes"));

		XmlElement secret = doc.CreateElement("secret");
		// k is the key in the providers dictionary, so this node is decrypted with the same
		// Rijndael provider.
		secret.SetAttribute("crypto_key_ref", "k");
		secret.InnerText = new Cryptographer(provider).EncryptToBase64Text("21");
		doc.DocumentElement.AppendChild(secret);
		Assert.Equal(21, property.GetValue("/configuration/secret"));
		property.SetValue("/configuration/secret", 22);
		// A value written to an encrypted node is stored encrypted again, not as plain 22.
		Assert.NotEqual("22", secret.InnerText);
		Assert.Equal(22, property.GetValue("/configuration/secret"));

		property.DeleteNode("/configuration/size");
		// After deletion the path matches nothing, and a read with no default throws.
		Assert.Throws<Exception>(() => property.GetValue("/configuration/size"));
	}

	[Fact]
	public void SimpleConfigurationFactoryWritesAnObjectBack()
	{
		SimpleConfigurationFactory factory = new SimpleConfigurationFactory();
		// The id attribute comes from Widget.Id; the element built here is enough for CreateObject
		// to rebuild a Widget with its color.
		XmlElement elem = factory.CreateConfigurationObjectElement(new Widget { Id = "w9", Color = "plum" }, "widget");
		Assert.Equal("w9", elem.GetAttribute("id"));
		Widget again = (Widget)factory.CreateObject(elem);
		Assert.Equal("plum", again.Color);
		Assert.Equal("configuration_section", factory.GetEmptyConfigurationSectionElement().Name);
		// With a null name the element is called configuration_section.
		Assert.Equal("configuration_section", factory.CreateConfigurationObjectElement(new Widget { Id = "w1" }, null).Name);
	}
}
