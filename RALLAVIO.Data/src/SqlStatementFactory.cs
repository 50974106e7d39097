/*
 * Loads SqlStatement objects by id from the statement elements under sql_statements in an XML
 * document, building each through XmlConfig.GetObject with the configured assembly and class.
 * Either the three-argument constructor or Initialize must set config before GetStatement is
 * called; the parameterless constructor leaves it unset.
 */
using System;
using RALLAVIO.Configuration;
using System.Xml;

namespace RALLAVIO.Data
{
  public class SqlStatementFactory : IConfigurationObject {
    public SqlStatementFactory() { }
    public SqlStatementFactory(XmlConfig config, string assemblyName, string className) {
      this.config = config;
      this.assemblyName = assemblyName;
      this.className = className;
    }

    public SqlStatement GetStatement(string statementId) {
      // The id is placed inside single quotes, so "findUser" gives
      // //sql_statements/statement[@id='findUser'], which matches at any depth in the document.
      string xpath = String.Format("//sql_statements/statement[@id='{0}']", statementId);
      return config.GetObject<SqlStatement>(xpath, assemblyName, className);
    }

    #region IConfigurationObject Members
    /// <summary>
    /// Reads the statement type and file from the section. With no sql_statements_file, the
    /// statements are read from the same document as the section itself.
    /// </summary>
    public void Initialize(XmlElement configuration_section) {
      XmlConfig sectionConfig = new XmlConfig(configuration_section);
      assemblyName = sectionConfig.GetString("statement_assembly");
      className = sectionConfig.GetString("statement_class");
      // The null default lets a missing sql_statements_file element select the owner document
      // below.
      string configFile = sectionConfig.GetString("sql_statements_file", null);
      config = configFile != null ? new XmlConfig(configFile) : new XmlConfig(configuration_section.OwnerDocument);
    }

    /// <summary>
    /// Returns null, and GetView and Id do the same with null and an empty string; the Id setter
    /// discards its value.
    /// </summary>
    public XmlElement GetConfigurationSection(IConfigurationObjectFactory config_factory) {
      return null;
    }
    public IConfigurationView GetView(bool bEditable) {
      return null;
    }
    public string Id {
      get { return string.Empty; }
      set {  }
    }
    #endregion
    #region Private Members
    private RALLAVIO.Configuration.XmlConfig config;
    private string assemblyName;
    private string className;
    #endregion
  }
}
