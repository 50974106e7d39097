/*
 * Keeps one XML configuration tree in memory and reads, writes, encrypts and saves values in it by
 * XPath. The tree comes from a file opened according to an open mode, from an element or document
 * handed in, or is built empty with a root named configuration; when a web request context exists,
 * file paths are first mapped through the server. Key elements under crypto_keys fill a table of
 * crypto providers by id. Reads go through GetNode or GetNodes, which follow an element's xpath
 * and optional file attributes to a referenced node, then convert its text, decrypting it when the
 * element names a key in crypto_key_ref. Writes create missing path steps with CreateElement,
 * store text through CData, and Save writes the tree back indented; a file watcher can reload the
 * tree and raise ConfigurationChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;
using System.Xml;

using RALLAVIO.Common;

namespace RALLAVIO.Configuration
{
    /// <summary>
    /// XmlConfig class
    /// </summary>
    public class XmlConfig : IDisposable
    {
        #region Constructors

        /// <summary>
        /// XmlConfig constructor
        /// </summary>
        /// <param name="sConfigFile">Configuration file</param>
        public XmlConfig( string sConfigFile ) 
        { Create(sConfigFile, eConfigOpenMode.OpenExisting); }

        /// <summary>
        /// Opens the file in the given mode; the single-argument constructor is this one with
        /// OpenExisting, so a missing file throws instead of being created.
        /// </summary>
        public XmlConfig(string sConfigFile, eConfigOpenMode openMode)
        { Create(sConfigFile, openMode); }

        /// <summary>
        /// Sets the mode before anything else because LoadConfig reads it to choose between
        /// loading, creating and truncating the file.
        /// </summary>
        protected void Create(string sConfigFile, eConfigOpenMode openMode)
        {
            this.openMode = openMode;

            // Inside an ASP.NET request the path is treated as virtual or relative to the site and
            // mapped to a physical path; outside a request it is used as given, relative to the
            // process's current directory.
            if (System.Web.HttpContext.Current != null)
            {
                m_sConfigFile = System.Web.HttpContext.Current.Server.MapPath( sConfigFile );
            }
            else
            {
                m_sConfigFile = sConfigFile;
            }

            // Loads at once, so by the time the constructor returns the file is parsed, created or
            // truncated, and its crypto keys are in the provider table.
            LoadConfig();
        }

        /// <summary>
        /// XmlConfig constructor
        /// </summary>
        /// <param name="sConfigFile">Configuration file</param>
        /// <param name="bWatchForChanges">Watch for changes</param>
        public XmlConfig( string sConfigFile, bool bWatchForChanges ) 
        {

            // Same path mapping as Create, but the open mode field is not set here and keeps its
            // default value 0, which is OpenExisting, so a missing file throws.
            if ( System.Web.HttpContext.Current != null )
            {
                m_sConfigFile = System.Web.HttpContext.Current.Server.MapPath( sConfigFile );
            }
            else
            {
                m_sConfigFile = sConfigFile;
            }

            // Loading comes before the watcher starts, so a failed load leaves no watcher behind
            // and the first change event always finds a loaded tree.
            LoadConfig();

            if( bWatchForChanges )
            {
                // Reloads happen on the watcher's change event through m_watcher_FileChanged,
                // which also raises ConfigurationChanged.
                StartWatcher();
            }
        }

        /// <summary>
        /// XmlConfig constructor
        /// </summary>
        public XmlConfig()
        {
            // With no file name set, LoadConfig builds an in-memory document whose root is named
            // configuration; Save without a file name has nowhere to write it.
            LoadConfig();
            // The fresh in-memory document has no key elements, so this leaves the provider table
            // empty.
            LoadCryptoProviders();
        }

        /// <summary>
        /// XmlConfig constructor
        /// </summary>
        /// <param name="elem">XML element</param>
        public XmlConfig( XmlElement elem )
        {
            // Wraps an existing element without copying it, so reads and writes act on the
            // caller's tree; no file is set and ConfigFile returns an empty string.
            m_root = elem;
            // The key query starts with //, which searches the whole document owning the element,
            // not only the element's own subtree.
            LoadCryptoProviders();
        }


        /// <summary>
        /// XmlConfig constructor
        /// </summary>
        /// <param name="doc">An Xml document</param>
        public XmlConfig(XmlDocument doc)
        {
            // Uses the document's root element as the root; the document stays shared with the
            // caller, so edits made here show up there as well.
            m_root = doc.DocumentElement;
            LoadCryptoProviders();
        }
        #endregion

        #region Properties
        /// <summary>
        /// The live root element, not a copy; changes made through it bypass the static lock.
        /// </summary>
        public XmlElement Root
        {
            get { return m_root; }
        }

        /// <summary>
        /// Logging sink; it starts as a ZeroLogProxy and can be replaced but never cleared.
        /// </summary>
        public ILogProxy LogProxy
        {
            set 
            {
                // Null is refused so that the field always holds a usable object and callers can
                // log without a null check.
                if( value == null )
                {
                    throw new ArgumentException( "LogProxy cannot be set to null. Use ZeroLogProxy if logging is not needed" );
                }

                m_LogProxy = value;
            }
            get { return m_LogProxy; }
        }


        #endregion


        #region Events
        //--------------------------------------
        // Occurs when the configuration changes
        //--------------------------------------
        public event ConfigurationChangedDelegate ConfigurationChanged
        {
            // Synchronized accessors lock on this instance while a handler is added or removed, so
            // concurrent subscriptions do not lose each other.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_ConfigurationChanged += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_ConfigurationChanged -= value; }
        }       
        #endregion


        #region Internal and protected members
        //---------------------------------
        // Delegate declaration
        //---------------------------------
        public delegate void ConfigurationChangedDelegate();
        //----------------------------------------
        // eConfigOpenMode
        //----------------------------------------
        public enum eConfigOpenMode
        {
            /// <summary>
            /// OpenExisting loads the file and throws when it is missing; OpenOrCreate loads it or
            /// creates a new one holding only an empty configuration root; CreateNewOrTruncate
            /// always replaces any file with that empty root and saves it.
            /// </summary>
            OpenExisting = 0,
            OpenOrCreate,
            CreateNewOrTruncate
        }  
  
        /// <summary>
        /// Backing field for ConfigurationChanged; it is null while nothing is subscribed, which
        /// the watcher handler checks before invoking it.
        /// </summary>
        private ConfigurationChangedDelegate m_ConfigurationChanged;

        // Holds the root of the configuration file in memory
        protected System.Xml.XmlElement              m_root;
        /// <summary>
        /// Maps the id attribute of each crypto key element to its provider; encrypting and
        /// decrypting members look providers up here by the value of a crypto_key_ref attribute. A
        /// duplicate id keeps the provider built last.
        /// </summary>
        protected System.Collections.Hashtable       m_CryptoProviders = new System.Collections.Hashtable();

        // File name of the configuration file
        protected string                      m_sConfigFile;
        /// <summary>
        /// Null while no watcher runs; StartWatcher and StopWatcher replace and dispose it under
        /// the lock.
        /// </summary>
        protected Common.FileWatcher         m_watcher;        

        // Holds a configuration object factory
        protected IConfigurationObjectFactory m_configfact = new DefaultConfigurationFactory();

        /// <summary>
        /// Starts as a ZeroLogProxy so the LogProxy getter never returns null.
        /// </summary>
        protected ILogProxy m_LogProxy = new ZeroLogProxy();

        /// <summary>
        /// Read only by LoadConfig; the two-argument file constructor and the element, document and
        /// default constructors leave it at OpenExisting.
        /// </summary>
        protected XmlConfig.eConfigOpenMode openMode;
        #endregion

        #region Configuration stuff
        /// <summary>
        /// XmlConfig tags.
        /// </summary>
        public abstract class tag
        {
            /// <summary>
            /// Attribute name for the id of an element
            /// </summary>
            public const string id        = "id";

            /// <summary>
            /// Element name for a crypto key
            /// </summary>
            public const string key = "key";

            /// <summary>
            /// Element name for a value
            /// </summary>
            public const string value = "value";

            /// <summary>
            /// Xpath constant for the crypto keys section
            /// </summary>
            public const string cryptoKeySection     = "/configuration/crypto_keys";
            /// <summary>
            /// Xpath constant for the crypto key elements
            /// </summary>
            public const string cryptokey = "//crypto_keys/key";
            /// <summary>
            /// Attribute name for the crypto algorithm
            /// </summary>
            public const string algorithm     = "algorithm";

            /// <summary>
            /// Compared with the algorithm attribute after lowercasing it, so "Rijndael" in the
            /// file also matches.
            /// </summary>
            public const string rijndael = "rijndael";

            public const string type ="type";
            public const string file = "file";

            public const string datatype = "datatype";

            public const string crypto_key_ref = "crypto_key_ref";

            public const string xpath           = "xpath";
        }

        /// <summary>
        /// Returns the configuration file name
        /// </summary>
        public string ConfigFile
        {
            // Never returns null, so callers can call Trim or compare the result without a null
            // check; constructors without a file give an empty string.
            get { return (m_sConfigFile != null) ? m_sConfigFile : string.Empty; }
        }        
        
        /// <summary>
        /// Starts watching the configuration file for changes
        /// </summary>
        public void StartWatcher()
        {
            // StopWatcher runs first so a second call never leaves an older watcher running; the
            // lock is a Monitor and is re-entrant, so the nested lock in StopWatcher does not
            // block.
            lock ( m_syncroot )
            {
                // Disposing the previous watcher ensures its handler no longer triggers reloads on
                // this instance.
                StopWatcher();
                m_watcher = new Common.FileWatcher( m_sConfigFile );
                m_watcher.FileChanged += new Common.FileWatcher.FileChangedHandler( m_watcher_FileChanged );
            }
        }

        /// <summary>
        /// Stops the watcher.
        /// </summary>
        public void StopWatcher()
        {
            // Safe to call repeatedly: the field is cleared after disposal, so a second call finds
            // null and does nothing.
            lock ( m_syncroot )
            {
                if ( m_watcher != null )
                {
                    m_watcher.Dispose();
                    m_watcher = null;
                }
            }
        }

        /// <summary>
        /// Loads the configuration.
        /// </summary>
        public void LoadConfig()
        {
            // The lock is static, so while any instance loads, every XmlConfig member that takes
            // the same lock waits.
            lock( m_syncroot )
            {
                // A null file name only occurs with the parameterless constructor or the element
                // and document constructors; then an empty configuration root is built instead.
                if ( m_sConfigFile != null )
                {
                    // The three-way choice depends on whether the file exists and on openMode; see
                    // the enum values for the resulting behaviour in each case.
                    if ( File.Exists( m_sConfigFile ) )
                    {
                        // Existing file in OpenExisting or OpenOrCreate mode: the file is parsed
                        // and its crypto keys are (re)loaded, replacing the whole in-memory tree.
                        if( ( openMode == eConfigOpenMode.OpenOrCreate ) || 
                            ( openMode == eConfigOpenMode.OpenExisting )    )
                        {
                            var doc = new XmlDocument();
                            // With no resolver, external DTDs and entities referenced by the file
                            // are not fetched while parsing.
                            doc.XmlResolver = null;
                            doc.Load( m_sConfigFile );
                            m_root = doc.DocumentElement;
                            // Reloading only adds or overwrites providers by id; a key removed
                            // from the file keeps its provider in the table until the instance is
                            // discarded.
                            LoadCryptoProviders();
                        }
                        else if( openMode == eConfigOpenMode.CreateNewOrTruncate )
                        {
                            // Truncation deletes and rewrites the file, so any previous content is
                            // lost even if the save below fails.
                            File.Delete( m_sConfigFile );
                            var truncate_doc = new XmlDocument();
                            // The new root is always named configuration, which CreateElement
                            // requires for paths starting with a single slash and AddCryptoKey
                            // relies on.
                            truncate_doc.AppendChild( truncate_doc.CreateElement( "configuration" ) );
                            m_root = truncate_doc.DocumentElement;
                            Save( m_root, m_sConfigFile );
                        }
                    }
                    else 
                    {
                        // Missing file: OpenOrCreate and CreateNewOrTruncate both create it with
                        // an empty configuration root; only OpenExisting throws.
                        if( openMode == eConfigOpenMode.OpenOrCreate ||
                            openMode == eConfigOpenMode.CreateNewOrTruncate )
                        {
                            var newconfig = new XmlDocument();
                            newconfig.AppendChild( newconfig.CreateElement( "configuration" ) );
                            m_root = newconfig.DocumentElement;
                            Save( m_root, m_sConfigFile );
                        }
                        else
                        {
                            // Thrown from the constructor when the file is missing in OpenExisting
                            // mode, so no instance is returned.
                            throw new Exception( 
                                string.Format( 
                                "Configuration file \"{0}\" does not exist", m_sConfigFile ) );
                        }

                    }
                }
                else // Create a default document
                {
                    // In-memory only; nothing is written until Save is called with a file name.
                    var doc = new XmlDocument();
                    doc.AppendChild( doc.CreateElement( "configuration" ) );
                    m_root = doc.DocumentElement;
                }
            }
        }

        /// <summary>
        /// Builds a provider for every key element anywhere under a crypto_keys element in the
        /// owning document; any bad key element throws and stops the loop, leaving earlier keys
        /// loaded.
        /// </summary>
        protected void LoadCryptoProviders()
        {
            // The // query searches the whole owning document, so keys outside the configuration
            // root's subtree are found too when the root is an inner element.
            XmlNodeList nl = m_root.SelectNodes(tag.cryptokey);
            foreach (XmlElement key in nl)
            {
                string id = key.GetAttribute(tag.id);
                // Indexer assignment overwrites an existing entry, so two keys with the same id
                // leave only the later one; a key with no id attribute is stored under
                // GetAttribute's empty result.
                m_CryptoProviders[id] = GetCryptoProvider(key);
            }
        }


        /// <summary>
        /// Configuration object factory.
        /// </summary>
        public IConfigurationObjectFactory ConfigFactory
        {
            // No null check; the factory is used by every GetObject and AddConfigObject call, so
            // setting null makes those calls throw.
            set { m_configfact = value; }
            get { return m_configfact; }
        }

        /// <summary>
        /// Writes a key element with id, type="file" and algorithm="rijndael" under
        /// /configuration/crypto_keys, creating that section when missing; a root not named
        /// configuration makes CreateElement throw.
        /// </summary>
        public void AddCryptoKey(string id, string file)
        {
            // The file path is stored as element text; a path containing '/' is wrapped in CDATA
            // by CData, and InnerText still returns it unchanged when the key is read back.
            XmlElement elem = AddStringElementWithId(tag.cryptoKeySection, tag.key, file, id);
            elem.SetAttribute(tag.type, tag.file);
            elem.SetAttribute(tag.algorithm, tag.rijndael);
            // All key elements are reprocessed, not only the new one, so a key file that cannot be
            // loaded makes this call throw after the element was already added.
            LoadCryptoProviders();
        }

        /// <summary>
        /// Builds a provider from one key element; the algorithm is checked first, then the storage
        /// type, and either unknown value throws. A missing attribute reads as an empty string and
        /// is reported as unknown.
        /// </summary>
        protected RALLAVIO.Security.Cryptography.ICryptoProvider GetCryptoProvider(XmlElement keyelem)
        {
            RALLAVIO.Security.Cryptography.ICryptoProvider provider = null;
            string algorithm = keyelem.GetAttribute(tag.algorithm);
            // Only one algorithm is accepted; any other value, including an empty one, goes to the
            // exception branch.
            if (algorithm.ToLower() == tag.rijndael)
            {
                provider = new RALLAVIO.Security.Cryptography.Symmetric.RijndaelProvider();
            }
            else
            {
                throw new Exception("Unknown Cryptography Algorithm: " + algorithm);
            }
            // Only file storage is supported: the element text holds the key file path.
            string type = keyelem.GetAttribute(tag.type);
            if (type.ToLower() == tag.file)
            {
                string file;
                // Key file paths are mapped through the web server the same way as the
                // configuration file path, after trimming surrounding whitespace.
                if (System.Web.HttpContext.Current != null)
                {
                    file = System.Web.HttpContext.Current.Server.MapPath( keyelem.InnerText.Trim() );
                }
                else
                {
                    file = keyelem.InnerText.Trim();
                }
                // The KeyFile is given the provider just built and loaded before that provider is
                // returned; the KeyFile object itself is not kept.
                var keyfile = new RALLAVIO.Security.Cryptography.KeyFile( file, provider );
                keyfile.Load();
            }
            else
            {
                throw new Exception("Unknown Cryptography storage type: " + type);
            }
            return provider;
        }


        /// <summary>
        /// File watcher handler.
        /// </summary>
        /// <param name="sDir">Directory</param>
        /// <param name="sFile">File name</param>
        /// <param name="ChangeType">Change type</param>
        private void m_watcher_FileChanged( 
            string sDir, 
            string sFile, 
            System.IO.WatcherChangeTypes ChangeType )
        {
            // Only content changes reload; created, deleted and renamed notifications are ignored,
            // so deleting the file leaves the last loaded tree in memory.
            if ( ChangeType == System.IO.WatcherChangeTypes.Changed )
            {
                // A reload replaces m_root, so nodes obtained earlier from GetNode belong to the
                // old tree and edits to them are not saved.
                LoadConfig();

                // Fire the confiuration "changed" event                
                if ( this.m_ConfigurationChanged != null )
                {
                    // Exceptions thrown by subscribers are swallowed so one failing handler cannot
                    // stop the watcher callback; later handlers in the invocation list are
                    // skipped, though.
                    try
                    {
                        m_ConfigurationChanged();
                    }
                    catch{}
                }
            }
        }

        
        /// <summary>
        /// Saves the configuration file.
        /// </summary>
        public void Save()
        {
            // Writes the root to the current file name; the watcher, if running, may see this
            // write as a change and reload the file.
            lock ( m_syncroot )
            {
                Save( m_root, m_sConfigFile );
            }
        }

        
        /// <summary>
        /// Saves the current configuration to a new file.
        /// </summary>
        /// <param name="sConfigFile">the configuration file name to use</param>
        public void Save( string sConfigFile )
        {
            // Saving under a new name also makes it the current file for later Save and LoadConfig
            // calls.
            lock ( m_syncroot )
            {
                // The field is updated before writing, so if the write throws, the instance
                // already points at the new name.
                m_sConfigFile = sConfigFile;
                System.Xml.XmlElement elem = this.m_root;

                Save( elem, m_sConfigFile );

                // Restart the watcher thread in 
                // case the file name has changed.
                if (( m_watcher != null ) && ( m_watcher.Enabled ))
                {
                    // Restarted so the watcher follows the new file name; StartWatcher alone would
                    // also stop the old watcher, this pair just makes the order explicit.
                    this.StopWatcher();
                    this.StartWatcher();
                }
            }
        }

        /// <summary>
        /// Saves the specified elem to the file.
        /// </summary>
        /// <param name="elem">The elem.</param>
        /// <param name="sFile">The file name.</param>
         protected static void Save( System.Xml.XmlElement elem, string sFile )
         {
             // Copying through OuterXml writes only the element and its subtree as a new document,
             // so content outside the element, such as other top-level nodes, is not saved.
             XmlDocument doc = new XmlDocument();
             // LoadXml parses the copy, so the saved output is independent of the live tree and
             // later edits cannot affect a write in progress.
             doc.LoadXml(elem.OuterXml);

             XmlTextWriter xmlWriter = null;

             try
             {
                 // The writer opens the file directly, creating or overwriting it; UTF8Encoding
                 // built without arguments emits no byte order mark.
                 xmlWriter = new XmlTextWriter( sFile, new System.Text.UTF8Encoding() );
                 xmlWriter.Namespaces = true;
                 xmlWriter.Formatting = Formatting.Indented;
                 xmlWriter.Indentation = 4;
                 xmlWriter.IndentChar = ' ';
                 // Output is indented with four spaces per level.
                 doc.Save( xmlWriter );
             }
             finally
             {
                 // The writer is null when its constructor threw, for example on a bad path;
                 // closing only when it exists keeps that original exception from being hidden by
                 // another one.
                 if( xmlWriter != null )
                 {
                     xmlWriter.Close();
                 }
             }

         }

        #endregion




        #region Insert/update elements
        /// <summary>
        /// Gets the first node matching the specified XPath query, following configuration references.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <param name="defaultNode">Node returned when nothing matches</param>
        /// <returns>The node found or the default node.</returns>
        public System.Xml.XmlNode GetNode( string sXpath, XmlNode defaultNode )
        {
            // Unlike the single-argument overload, this one returns the caller's default instead
            // of null when nothing matches.
            lock( m_syncroot )
            {
                // Only the first match in document order is used.
                var node = m_root.SelectSingleNode( sXpath );
                if( node != null )
                {
                    // Only elements can be references; attributes and text nodes are returned as
                    // matched.
                    if( node is XmlElement )
                    {
                        var refnode = GetReferencedNode( (XmlElement)node );
                        if( refnode != null )
                            return refnode;
                    }

                    return node;
                }

                // The default is returned as given, so a null default behaves like the
                // single-argument overload.
                return defaultNode;
            }
        }

        /// <summary>
        /// Returns the first match, or the node named by its xpath/file reference attributes when
        /// the match is a reference element; null when nothing matches. References are followed one
        /// level only.
        /// </summary>
        public System.Xml.XmlNode GetNode( string sXpath )
        {
            lock( m_syncroot )
            {
                // Example: for <db xpath="/configuration/shared/db"/>, GetNode("//db") returns the
                // shared db element; if that target does not exist, the reference element itself
                // is returned.
                var node = m_root.SelectSingleNode( sXpath );
                if( node!=null && node is XmlElement )
                {
                    var refnode = GetReferencedNode( (XmlElement)node );
                    if (refnode!=null)
                        return refnode;
                }

                return node;
            }
        }

        /// <summary>
        /// True only for an element after following references; a path matching an attribute or
        /// text node gives false, whereas NodeExists gives true for any node.
        /// </summary>
        public bool SettingExists( string sXpath )
        {
            XmlNode node = GetNode(sXpath);
            if( node != null && node is System.Xml.XmlElement )
                return true;
            return false;
        }

        /// <summary>
        /// Returns either the target list of a reference or all raw matches, never both.
        /// </summary>
        public System.Xml.XmlNodeList GetNodes( string sXpath )
        {
            lock( m_syncroot )
            {
                // Only the first match is inspected for a reference; when it is one, the
                // referenced node list replaces all matches, even if more elements matched the
                // query.
                var node = m_root.SelectSingleNode( sXpath );
                if( node != null && node is XmlElement )
                {
                    var refnodes = GetReferencedNodes( (XmlElement)node );
                    if( refnodes != null )
                        return refnodes;
                }

                // The query runs a second time here, returning every match in document order, or
                // an empty list when none match.
                return m_root.SelectNodes( sXpath );
            }
        }

        /// <summary>
        /// Goes through GetNode, so a reference element counts as existing even when its target is
        /// missing.
        /// </summary>
        public bool NodeExists(string sXPath)
        {
            return GetNode(sXPath) != null;
        }

        /// <summary>
        /// Works on the raw match, without following references, so the reference element itself is
        /// removed, not its target.
        /// </summary>
        public void DeleteNode( string sXpath )
        {
            lock( m_syncroot )
            {
                // Throws when nothing matches; the overload with bThrowIfMissing can make a miss
                // silent.
                var node = m_root.SelectSingleNode( sXpath );
                if( node == null )
                {
                    throw new ArgumentException(
                        "XML node with the specified XPath not found", sXpath );
                }

                // Removes only from the in-memory tree; the file changes only when Save is called.
                var parent = node.ParentNode;
                parent.RemoveChild( node );
            }
        }

        /// <summary>
        /// Same removal as the one-argument overload, but a missing node is ignored unless
        /// bThrowIfMissing is true.
        /// </summary>
        public void DeleteNode( string sXpath, bool bThrowIfMissing )
        {
            lock( m_syncroot )
            {
                var node = m_root.SelectSingleNode( sXpath );
                if( node == null )
                {
                    if( bThrowIfMissing )
                    {
                        throw new ArgumentException(
                            "XML node with the specified XPath not found", sXpath );
                    }
                }
                else
                {
                    var parent = node.ParentNode;
                    parent.RemoveChild( node );
                }
            }
        }

        #endregion

        #region CData
        /// <summary>
        /// Returns the content as markup via InnerXml, so child elements stay tagged; an encrypted
        /// element instead yields its decrypted text.
        /// </summary>
        public string GetXmlValue( XmlNode node )
        {
            if( node is System.Xml.XmlElement )
            {
                var elem = node as System.Xml.XmlElement;
                // The attribute value is an id in the provider table, filled from the crypto_keys
                // section when the configuration was loaded.
                if( elem.HasAttribute( tag.crypto_key_ref ) )
                {
                    // The table returns null for an id that was never loaded; the Cryptographer
                    // then receives that null.
                    var enc = (RALLAVIO.Security.Cryptography.ICryptoProvider)m_CryptoProviders[elem.GetAttribute(tag.crypto_key_ref)];
                    var cryptographer = new RALLAVIO.Security.Cryptography.Cryptographer(enc);
                    return cryptographer.DecryptToUtf8Text(elem.InnerText.Trim());
                }

                // InnerXml of a CDATA value includes the CDATA markers; GetStringValue returns the
                // text without them.
                return node.InnerXml;
            }
            else
            {
                return node.InnerXml;
            }
        }

        /// <summary>
        /// Same decision as GetXmlValue, but plain values come back as InnerText, so CDATA markers
        /// and child tags are stripped and text of all descendants is concatenated.
        /// </summary>
        public string GetStringValue(XmlNode node)
        {
            if (node is System.Xml.XmlElement)
            {
                var elem = node as System.Xml.XmlElement;
                if (elem.HasAttribute(tag.crypto_key_ref))
                {
                    var enc = (RALLAVIO.Security.Cryptography.ICryptoProvider)m_CryptoProviders[elem.GetAttribute(tag.crypto_key_ref)];
                    var cryptographer = new RALLAVIO.Security.Cryptography.Cryptographer(enc);
                    return cryptographer.DecryptToUtf8Text(elem.InnerText.Trim());
                }

                // Example: <name><![CDATA[a<b]]></name> gives "a<b" here and "<![CDATA[a<b]]>"
                // from GetXmlValue.
                return node.InnerText;
            }
            else
            {
                return node.InnerText;
            }
        }
        #endregion

        #region Get XML values
        /// <summary>
        /// Gets the xml.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Raw XML</returns>
        public string GetXml( string sXpath )
        {
            // The lock is re-entrant, so the nested GetNode lock does not block.
            lock ( m_syncroot )
            {
                var node = GetNode( sXpath );
                if ( node == null )
                {
                    throw new Exception( string.Format( "Configuration parameter at the XPath: {0} is missing", sXpath ) );
                }
                else
                {
                    return GetXmlValue( node );
                }
            }
        }

        /// <summary>
        /// Returns the element text only when it equals one of the comma-separated entries of its
        /// values attribute; otherwise throws.
        /// </summary>
        public string GetEnumString(string sXpath)
        {
            lock (m_syncroot)
            {
                var node = GetNode(sXpath);
                if (node == null)
                {
                    throw new Exception(string.Format("Configuration parameter at the XPath: {0} is missing", sXpath));
                }

                var elem = (XmlElement)node;
                string values = null;
                // Without a values attribute, values stays null.
                if (elem.HasAttribute("values"))
                {
                    values = elem.GetAttribute("values");
                }

                // Empty entries are dropped and each entry is trimmed before comparing; the value
                // itself is not trimmed, and the match is case-sensitive. Example: values="Red,
                // Green" accepts "Green" but rejects "green" and " Green".
                string[] VALUES = values.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                var s = GetStringValue(node);
                for (int i = 0; i < VALUES.Length; i++)
                {
                    VALUES[i] = VALUES[i].Trim();
                    // The first equal entry returns at once; entries after it are left untrimmed,
                    // which does not matter since the array is local.
                    if (VALUES[i] == s)
                    {

                        return s;
                    }
                }

                throw new Exception(string.Format("Configuration parameter at the XPath {0} contains invalid value: {1}", sXpath, s));

            }
        }

        /// <summary>
        /// Parses every node GetNodes returns; each must be an element, since
        /// GetEnum&lt;T&gt;(XmlNode) casts it.
        /// </summary>
        public T[] GetEnums<T>(string sXpath)
        {
            XmlNodeList nodes = GetNodes(sXpath);
            T[] values = new T[nodes.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = this.GetEnum<T>(nodes[i]);
            }
            return values;
        }

        /// <summary>
        /// Throws when nothing matches; the overload with a default returns the default instead.
        /// </summary>
        public T GetEnum<T>(string sXpath)
        {
            lock (m_syncroot)
            {
                var node = GetNode(sXpath);
                if (node == null)
                {
                    throw new Exception(string.Format("Configuration parameter at the XPath: {0} is missing", sXpath));
                }
                return this.GetEnum<T>(node);
            }
        }

        /// <summary>
        /// Only a missing node yields the default; an existing node with a value that does not
        /// parse still throws.
        /// </summary>
        public T GetEnum<T>(string sXpath, T defaultValue)
        {
            lock (m_syncroot)
            {
                var node = GetNode(sXpath);
                if (node == null)
                {
                    return defaultValue;
                }
                return this.GetEnum<T>(node);
            }
        }

        /// <summary>
        /// Parses the node text as enum T, ignoring case; when the element has a values attribute
        /// the text must first equal one of its trimmed entries exactly.
        /// </summary>
        public T GetEnum<T>(XmlNode node)
        {
            lock (m_syncroot)
            {
                var elem = (XmlElement)node;
                var s = GetStringValue(node);
                string values = null;
                string[] VALUES = null;
                if (elem.HasAttribute("values"))
                {
                    values = elem.GetAttribute("values");
                    // Example: values="Low,High" and text "High" passes the case-sensitive check,
                    // then Enum.Parse maps it to the member named High in any casing.
                    VALUES = values.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < VALUES.Length; i++)
                    {
                        VALUES[i] = VALUES[i].Trim();
                        if (VALUES[i] == s)
                        {
                            // Enum.Parse also accepts numeric text and comma-joined names for
                            // flags enums, so text like "1" maps to the member with that value.
                            return (T)Enum.Parse(typeof(T), s, true);
                        }
                    }
                    throw new Exception(string.Format("Configuration parameter contains invalid value: {0}", s));
                }
                else
                {
                    // With no values list, any text Enum.Parse understands is accepted, including
                    // names differing only in case.
                    return (T)Enum.Parse(typeof(T), s, true);
                }
            }
        }

        /// <summary>
        /// Reads a reference from an element: xpath is required and file optional; without an xpath
        /// attribute the element is not a reference and null is returned.
        /// </summary>
        protected ConfigurationReference GetConfigurationReference(XmlElement elem)
        {
            ConfigurationReference cref = new ConfigurationReference();
            if (elem.HasAttribute("file"))
            {
                cref.ConfigurationFile = elem.GetAttribute("file");
            }
            else
            {
                cref.ConfigurationFile = null;
            }

            // The file attribute has been read already, but without xpath it is discarded because
            // null is returned.
            if (elem.HasAttribute(tag.xpath))
            {
                cref.XPath = elem.GetAttribute(tag.xpath);
            }
            else
            {
                return null;
            }
            return cref;
        }

        /// <summary>
        /// Resolves one reference; the target is looked up in the element's own document or in the
        /// file named by the file attribute.
        /// </summary>
        protected XmlNode GetReferencedNode(XmlElement elem)
        {
            var cref = GetConfigurationReference(elem);
            if (cref == null)
            {
                return null;
            }
            else
            {
                XmlDocument doc;
                // With no file attribute the XPath runs against the element's own document, so
                // absolute paths start from that document's root.
                if (cref.ConfigurationFile == null)
                {
                    doc = elem.OwnerDocument;
                }
                else
                {
                    // The referenced file is parsed again on every lookup and used as given, with
                    // no MapPath call; a missing file makes XmlDocument.Load throw.
                    doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(cref.ConfigurationFile);
                }

                // Only the first match in the referenced document is returned, or null when
                // nothing matches.
                var node = doc.SelectSingleNode(cref.XPath);

                return node;
            }
        }


        /// <summary>
        /// Same resolution as GetReferencedNode, but returns every matching node; an empty list is
        /// returned as is, not null.
        /// </summary>
        protected XmlNodeList GetReferencedNodes(XmlElement elem)
        {
            ConfigurationReference cref = GetConfigurationReference(elem);
            if (cref == null)
            {
                return null;
            }
            else
            {
                XmlDocument doc;
                if (cref.ConfigurationFile == null)
                {
                    doc = elem.OwnerDocument;
                }
                else
                {
                    doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(cref.ConfigurationFile);
                }

                var nodes = doc.SelectNodes(cref.XPath);

                return nodes;
            }
        }

        /// <summary>
        /// Returns the caller's reference when the path matches nothing.
        /// </summary>
        [Obsolete]
        public ConfigurationReference GetConfigurationReference_old(string sXpath, ConfigurationReference cref)
        {
            XmlNode node = GetNode(sXpath);
            if (node == null)
            {
                return cref;
            }
            else
            {
                return GetConfigurationReference_old((System.Xml.XmlElement)node);
            }
        }

        /// <summary>
        /// Gets the configuration reference from XPath query.        
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Configuration reference</returns>
        [Obsolete]
        public ConfigurationReference GetConfigurationReference_old(string sXpath)
        {
            XmlNode node = GetNode(sXpath);
            if (node == null)
            {
                throw new Exception(string.Format("Configuration parameter at the XPath: {0} is missing", sXpath));
            }

            return this.GetConfigurationReference_old((XmlElement)node);
        }

        /// <summary>
        /// Unlike GetConfigurationReference, the file falls back to this configuration's file name,
        /// and an element with neither gets an exception instead of null.
        /// </summary>
        [Obsolete]
        public ConfigurationReference GetConfigurationReference_old(XmlElement elem)
        {
            ConfigurationReference cref = new ConfigurationReference();
            if (elem.HasAttribute("file"))
            {
                cref.ConfigurationFile = elem.GetAttribute("file");
            }
            else if (this.ConfigFile != null && this.ConfigFile.Trim() != string.Empty)
            {
                // ConfigFile is never null, so the null test above always passes and only the
                // empty-name check matters.
                cref.ConfigurationFile = ConfigFile;
            }
            else
            {
                throw new ApplicationException("The element is not a ConfigurationReference:" + elem.Name);
            }

            // A missing xpath attribute gives an empty string here, since GetAttribute returns
            // String.Empty for absent attributes.
            cref.XPath = elem.GetAttribute("xpath");

            return cref;
        }

        /// <summary>
        /// Gets the string.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>String value</returns>
        public string GetString(string sXpath)
        {
            // Returns the plain or decrypted text of the first match after following references; a
            // missing path throws rather than returning null.
            lock ( m_syncroot )
            {
                var node = GetNode( sXpath );

                if ( node == null )
                {
                    throw new Exception( string.Format( "Configuration parameter at the XPath: {0} is missing", sXpath ) );
                }
                else
                {
                    return GetStringValue( node );
                }
            }
        }

        /// <summary>
        /// Gets the xml.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <param name="sDefaultValue">Default string</param>
        /// <returns>Raw XML</returns>
        public string GetXml( string sXpath, string sDefaultValue )
        {
            // Returns the default only for a missing node; an existing empty element gives an
            // empty string.
            lock ( m_syncroot )
            {
                var node = GetNode( sXpath );
                if( node == null )
                {
                    return sDefaultValue;
                }

                return GetXmlValue( node );
            }
        }


        /// <summary>
        /// Gets the string.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <param name="sDefaultValue">Default string</param>
        /// <returns>String value</returns>
        public string GetString( string sXpath, string sDefaultValue )
        {
            // Passing null as the default lets callers tell a missing node from an empty value,
            // which the typed getters below rely on.
            lock ( m_syncroot )
            {
                var node = GetNode( sXpath );
                if( node == null )
                {
                    return sDefaultValue;
                }

                return GetStringValue( node );
            }
       }

        /// <summary>
        /// Gets an array of strings.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Array of strings</returns>
        public string[] GetStrings( string sXpath )
        {
            // Converts every node GetNodes returns; an empty list gives an empty array, not null.
            lock ( m_syncroot )
            {
                // A reference as the first match replaces the whole result with the referenced
                // nodes.
                var nodes = GetNodes( sXpath );
                string[] asRet = new string[nodes.Count];
               
                for( int i=0; i<asRet.Length; i++ )
                {
                    asRet[i] = GetStringValue( nodes[i] );
                }
                
                return asRet;
           }
        }


        /// <summary>
        /// Gets a character value.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Character</returns>
        public char GetChar( string sXpath )
        {
            // GetString throws for a missing path, so this never reaches the conversion with null.
            string sVal = GetString( sXpath );
            // Convert.ToChar needs exactly one character after trimming; " x " gives 'x', while
            // "xy" or an empty value throws FormatException.
            return Convert.ToChar( sVal.Trim() );
        }

        /// <summary>
        /// A missing node returns the default; a present but empty element still throws from
        /// Convert.ToChar.
        /// </summary>
        public char GetChar( string sXpath, char nDefaultValue )
        {
            string sVal = GetString( sXpath, null );
            if( sVal == null )
            {
                return nDefaultValue;
            }

            return Convert.ToChar( sVal.Trim() );
        }


        /// <summary>
        /// Gets an array of characters.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Array of chars</returns>
        public char[] GetChars( string sXpath )
        {
            // Items are not trimmed here, unlike GetChar, so an item " x " throws.
            string[] arr = GetStrings( sXpath );
            char[] ret = new char[ arr.Length ];
            for( int i=0; i<ret.Length; i++ )
            {
                // Each string must be exactly one character long.
                ret[i] = Convert.ToChar( arr[i] );
            }
            return ret;
        }

            
        /// <summary>
        /// Gets an integer value.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Integer</returns>
        public int GetInt( string sXpath )
        {
            // Convert.ToInt32 parses with the current culture and throws FormatException for
            // non-numeric text and OverflowException outside the Int32 range, such as
            // "3000000000".
            string sVal = GetString( sXpath );
            return Convert.ToInt32( sVal.Trim() );
        }

        /// <summary>
        /// Gets an integer value.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Integer</returns>
        public int GetInt( string sXpath, int nDefaultValue )
        {
            // Only a missing node gives the default; an empty element throws FormatException.
            string sVal = GetString( sXpath, null );
            if( sVal == null )
            {
                return nDefaultValue;
            }

            return Convert.ToInt32( sVal.Trim() );
        }
        

        /// <summary>
        /// Gets an array of integers.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Array of int</returns>
        public int[] GetInts( string sXpath )
        {
            // Items are not trimmed here; Int32 parsing still allows leading and trailing white
            // space, so " 5 " gives 5.
            string[] arr = GetStrings( sXpath );
            int[] ret = new int[arr.Length];
            for( int i=0; i<ret.Length; i++ )
            {
                ret[i] = Convert.ToInt32( arr[i] );
            }
            return ret;
        }

            
        /// <summary>
        /// Gets a long integer value.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Long integer</returns>
        public long GetLong( string sXpath )
        {
            // Same rules as GetInt, with the Int64 range.
            string sVal = GetString( sXpath );
            return Convert.ToInt64( sVal.Trim() );
        }

        /// <summary>
        /// Gets a long integer value.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Long integer</returns>
        public long GetLong( string sXpath, long nDefaultValue )
        {
            // Null from GetString means the node is missing; any present text must parse as Int64.
            string sVal = GetString( sXpath, null );
            if( sVal == null )
            {
                return nDefaultValue;
            }

            return Convert.ToInt64( sVal.Trim() );
        }


        /// <summary>
        /// Gets an array of long integers.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Array of long</returns>
         public long[] GetLongs( string sXpath )
         {
             // Converts every matched value; one bad item makes the whole call throw.
             string[] arr = GetStrings( sXpath );
             long[] ret = new long[arr.Length];
             for( long i=0; i<ret.Length; i++ )
             {
                 ret[i] = Convert.ToInt64( arr[i] );
             }
             return ret;
         }


        /// <summary>
        /// Gets a double value.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Double float</returns>
        public double GetDouble( string sXpath )
        {
            string sVal = GetString( sXpath );
            return Convert.ToDouble( sVal.Trim() );
        }

        /// <summary>
        /// Gets a double value.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Double float</returns>
        public double GetDouble( string sXpath, double dDefaultValue )
        {
            // The default applies to a missing node only; empty text throws FormatException.
            string sVal = GetString( sXpath, null );
            if( sVal == null )
            {
                return dDefaultValue;
            }

            return Convert.ToDouble( sVal.Trim() );
        }


        /// <summary>
        /// Gets an array of doubles.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Array of double</returns>
         public double[] GetDoubles( string sXpath )
         {
             // Same culture-dependent parsing as GetDouble, applied to each item without trimming.
             string[] arr = GetStrings( sXpath );
             double[] ret = new double[arr.Length];
             for( int i=0; i<ret.Length; i++ )
             {
                 ret[i] = System.Convert.ToDouble( arr[i] );
             }
             return ret;
         }

            
        /// <summary>
        /// Gets a boolean value.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Boolean</returns>
        public bool GetBoolean( string sXpath )
        {
            // Convert.ToBoolean accepts "true" and "false" in any casing; "1", "0" or "yes" throw
            // FormatException.
            string sVal = GetString( sXpath );
            return Convert.ToBoolean( sVal.Trim() );
        }

        /// <summary>
        /// Gets a boolean value.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Boolean</returns>
        public bool GetBoolean( string sXpath, bool bDefaultValue )
        {
            // Null marks a missing node; any present text must be a Boolean name.
            string sVal = GetString( sXpath, null );
            if( sVal == null )
            {
                return bDefaultValue;
            }

            return Convert.ToBoolean( sVal.Trim() );
        }


        /// <summary>
        /// Gets an array of booleans.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Array of bool</returns>
         public bool[] GetBooleans( string sXpath )
         {
             // Each item must be "true" or "false" in any casing.
             string[] arr = GetStrings( sXpath );
             bool[] ret = new bool[arr.Length];
             for( int i=0; i<ret.Length; i++ )
             {
                 ret[i] = System.Convert.ToBoolean( arr[i] );
             }
             return ret;
         }

            
        /// <summary>
        /// Gets a DateTime value.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>DateTime</returns>
        public System.DateTime GetDateTime( string sXpath )
        {
            // The text is passed untrimmed to DateTime.Parse, which uses the current culture.
            string sVal = GetString( sXpath );
            return System.DateTime.Parse( sVal );
        }

        /// <summary>
        /// Gets a DateTime value.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>DateTime</returns>
        public System.DateTime GetDateTime( string sXpath, System.DateTime DefaultValue )
        {
            // Unlike the other typed getters, an empty or whitespace-only value also yields the
            // default here.
            string sVal = this.GetString( sXpath, null );
            
            // Trimming before the test means "   " counts as empty and returns the default instead
            // of throwing.
            if( ( sVal == null ) || ( sVal.Trim() == string.Empty ) )
            {
                return DefaultValue;
            }

            return System.DateTime.Parse( sVal.Trim() );
        }


        /// <summary>
        /// Gets an array of DateTime values.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Array of DateTime</returns>
         public System.DateTime[] GetDateTimes( string sXpath )
         {
             // Convert.ToDateTime parses with the current culture, the same as DateTime.Parse in
             // GetDateTime.
             string[] arr = GetStrings( sXpath );
             System.DateTime[] ret = new System.DateTime[arr.Length];
             for( int i=0; i<ret.Length; i++ )
             {
                 ret[i] = System.Convert.ToDateTime( arr[i] );
             }
             return ret;
         }

           
        /// <summary>
        /// Gets a TimeSpan value.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>TimeSpan</returns>
        public System.TimeSpan GetTimeSpan( string sXpath )
        {
            // TimeSpan.Parse reads forms like "00:05:00" as five minutes and "1.02:00:00" as one
            // day and two hours.
            string sVal = GetString( sXpath );
            return System.TimeSpan.Parse( sVal );
        }

        /// <summary>
        /// Gets a TimeSpan value.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>TimeSpan</returns>
        public System.TimeSpan GetTimeSpan( string sXpath, System.TimeSpan DefaultValue )
        {
            // As with GetDateTime, empty or whitespace-only text returns the default.
            string sVal = this.GetString( sXpath, null );
            
            if( ( sVal == null ) || ( sVal.Trim() == string.Empty ) )
            {
                return DefaultValue;
            }

            return System.TimeSpan.Parse( sVal.Trim() );
        }


        /// <summary>
        /// Gets an array of TimeSpan values.
        /// </summary>
        /// <param name="sXpath">XPath query</param>
        /// <returns>Array of TimeSpan</returns>
         public System.TimeSpan[] GetTimeSpanss( string sXpath )
         {
             // Each item goes through TimeSpan.Parse; a malformed one throws and no partial array
             // is returned.
             string[] arr = GetStrings( sXpath );
             System.TimeSpan[] ret = new System.TimeSpan[arr.Length];
             for( int i=0; i<ret.Length; i++ )
             {
                 ret[i] = System.TimeSpan.Parse( arr[i] );
             }
             return ret;
         }


        #endregion

        #region Xpath stuff
        /// <summary>
        /// Builds an absolute XPath to n from element names, adding a positional predicate at a
        /// step only when its prefix matches several nodes. Example: for the second of two item
        /// elements under /configuration/items, the result is /configuration/items/item[position()
        /// = 2].
        /// </summary>
        public string GetXPath( XmlNode n )
        {
            // Example: GetNonUniqueXPath gives "/configuration/items/item"; with the trailing
            // slash and the leading one cut off, path is "configuration/items/item/", so every
            // step ends at a slash.
            string path = GetNonUniqueXPath( n, "" ) + "/";
            // Dropping the leading slash lets each loop pass take the text before the first slash
            // as one step name.
            path = path.Substring(1);

            int from = path.IndexOf( "/" );
            // The ancestor list is in root-first order and is consumed one entry per step,
            // matching each name in path to its node.
            var steps = GetAncestorsAndSelf( n );
            System.Text.StringBuilder current = new System.Text.StringBuilder();
            while( from != -1 )
            {
                current.Append( "/" + path.Substring( 0, from ) );
                path = path.Substring( from+1 );

                // At each prefix the whole document is queried. A positional predicate is added
                // only when the prefix matches more than one node, placing the node's ancestor at
                // this depth (the node itself at the last step) among them.
                XmlNodeList list = GetNodes( current.ToString() );
                // The node at this depth is compared by reference with each query result to find
                // its one-based position.
                XmlNode step = steps[0];
                steps.RemoveAt( 0 );
                // A single match needs no predicate, so unique steps stay plain, like
                // /configuration and /configuration/items in the example.
                if( list.Count > 1 )
                {
                    for( int i=0; i<list.Count; i++ )
                    {
                        if( object.ReferenceEquals( list[i], step ) )
                        {
                            current.Append( string.Format( "[position() = {0}]", ( i + 1 ) ) );
                        }
                    }
                }

                // The walked step is already cut off, so the next step ends at the first slash of
                // the remaining text.
                from = path.IndexOf( "/" );
            }

            return current.ToString();
        }

        /// <summary>
        /// Prepends each node's name while walking up the parents until the document node or a null
        /// parent, so the result has no positions and may match several nodes.
        /// </summary>
        private static string GetNonUniqueXPath( XmlNode n, string path ) 
        {
            if( ( n != null ) && ( n.Name != "#document" ) ) 
            {
                path = "/" + n.Name + path;
                return GetNonUniqueXPath( n.ParentNode, path );
            }
            else 
                return path;
        }

        /// <summary>
        /// Lists n and its ancestors root first, excluding the document node; GetXPath and
        /// GetXPathEnum pop entries from the front as they walk down.
        /// </summary>
        private static System.Collections.Generic.List<XmlNode> GetAncestorsAndSelf( XmlNode n )
        {
            var steps = new System.Collections.Generic.List<XmlNode>();
            for( ; ( n != null ) && ( n.Name != "#document" ); n = n.ParentNode )
                steps.Insert( 0, n );
            return steps;
        }

        public string GetXPathEnum( XmlNode n )
        {
            string path = GetNonUniqueXPath( n, "" ) + "/";
            path = path.Substring(1);

            int from = path.IndexOf( "/" );
            var steps = GetAncestorsAndSelf( n );
            System.Text.StringBuilder current = new System.Text.StringBuilder();
            while( from != -1 )
            {
                // Only the step count comes from path; names are not used, each step is written as
                // a wildcard.
                current.Append("/");
                path = path.Substring( from+1 );
                // The query lists all element children at this depth, so the position counts
                // siblings of every name.
                var list = GetNodes( current.ToString() + "*");
                XmlNode step = steps[0];
                steps.RemoveAt( 0 );
                if( list.Count >= 1 )
                {
                    for( int i=0; i<list.Count; i++ )
                    {
                        if( object.ReferenceEquals( list[i], step ) )
                        {                            
                            // Positions are one-based, so the first element child at a depth gives
                            // [position() = 1].
                            current.Append( string.Format( "*[position() = {0}]", ( i + 1 ) ) );
                        }
                    }
                }

                from = path.IndexOf( "/" );
            }

            return current.ToString();
        }
        
        /// <summary>
        /// Wraps the value in CDATA only when it contains one of the listed characters; see the
        /// two-argument overload.
        /// </summary>
        public static string CDataXml( string sValue )
        {
            return CDataXml( sValue, true );
        }

        /// <summary>
        /// Returns markup text: with bOptional the value is wrapped only when it contains a listed
        /// character, otherwise always. Example: "a&lt;b" gives "&lt;![CDATA[a&lt;b]]&gt;" and
        /// "abc" stays "abc".
        /// </summary>
        public static string CDataXml( string sValue, bool bOptional )
        {
            if( bOptional )
            {
                // A null value throws here, since IndexOfAny is called on it.
                if( sValue.IndexOfAny( xml_illegal_chars ) >= 0 )
                {
                    return string.Format( "<![CDATA[{0}]]>", sValue );
                }
                else
                {
                    return sValue;
                }
            }
            else
            {
                return string.Format( "<![CDATA[{0}]]>", sValue );
            }
        }

        /// <summary>
        /// Creates a CDATA section or text node owned by this configuration's document; it is not
        /// inserted anywhere.
        /// </summary>
        public XmlNode CData( string sValue )
        {
            return CData( sValue, true );
        }

        /// <summary>
        /// Same choice as CDataXml but returns a node: a CDATA section when forced or when the
        /// value contains a listed character, otherwise a plain text node.
        /// </summary>
        public XmlNode CData( string sValue, bool bOptional )
        {
            if( bOptional )
            {
                if( sValue.IndexOfAny( xml_illegal_chars ) >= 0 )
                {
                    // The XPath "/" selects the document node from any node of the tree, which is
                    // the XmlDocument that must own the new node.
                    var doc = m_root.SelectSingleNode( "/" ) as System.Xml.XmlDocument;

                    return doc.CreateCDataSection( sValue );
                }
                else
                {
                    var doc = m_root.SelectSingleNode( "/" ) as System.Xml.XmlDocument;

                    return doc.CreateTextNode( sValue );
                }
            }
            else
            {
                var doc = m_root.SelectSingleNode( "/" ) as System.Xml.XmlDocument;

                return doc.CreateCDataSection( sValue );
            }
        }
        #endregion



        #region SetValues
        /// <summary>
        /// Replaces an element's content with the value, encrypting it when the element names a
        /// key; for an element the old children are cleared first.
        /// </summary>
        public void SetStringValue(XmlNode node, string sValue)
        {
            lock (m_syncroot)
            {
                if (node is System.Xml.XmlElement)
                {
                    var elem = node as System.Xml.XmlElement;
                    // Encryption is decided by the element's existing crypto_key_ref attribute, so
                    // a value set on an encrypted element stays encrypted.
                    if (elem.HasAttribute(tag.crypto_key_ref))
                    {
                        var enc = (RALLAVIO.Security.Cryptography.ICryptoProvider)m_CryptoProviders[elem.GetAttribute(tag.crypto_key_ref)];
                        var cryptographer = new RALLAVIO.Security.Cryptography.Cryptographer(enc);
                        var value = cryptographer.EncryptToBase64Text(sValue);
                        // Clearing InnerText removes every child node, so the single node appended
                        // next is the whole content.
                        node.InnerText = string.Empty;
                        node.AppendChild(this.CData(value));
                    }
                    else
                    {
                        node.InnerText = string.Empty;
                        node.AppendChild(this.CData(sValue));
                    }
                }
                else
                {
                    // A node that is not an element, such as an attribute, takes the value as is.
                    node.Value = sValue;
                }
            }
        }

        /// <summary>
        /// Adds the attribute or overwrites its existing value on the given element.
        /// </summary>
        public void SetStringAttribute(XmlElement elem, string sName, string sValue)
        {
            lock ( m_syncroot )
            {
                elem.SetAttribute(sName, sValue);
            }
        }

        /// <summary>
        /// Writes to the node GetNode finds, so a reference element's target receives the value,
        /// not the reference itself.
        /// </summary>
        public void SetString(string sXpath, string sValue)
        {
            lock ( m_syncroot )
            {
                XmlNode node = this.GetNode( sXpath );
                if( node != null )
                {
                    this.SetStringValue( node, sValue );
                }
                else
                {
                    throw new ArgumentException(
                        string.Format( "The node with the XPath: {0} not found", sXpath ) );
                }
            }
        }

        #endregion

        #region String Arrays
        /// <summary>
        /// Stores the values as child elements named value, without encryption.
        /// </summary>
        public void AddStringArray( string sXpathParent, string sArrayName, string[] values )
        {
            AddStringArray(sXpathParent, sArrayName, values, null);
        }

        public void AddStringArray( string sXpathParent, string sArrayName, string[] values, string sCryptoReferenceName )
        {
            AddStringArray(sXpathParent, sArrayName, "value", values, sCryptoReferenceName);
        }

        /// <summary>
        /// Always appends a new array element under the parent, creating the parent path first;
        /// calling twice gives two arrays with the same name.
        /// </summary>
        public void AddStringArray( string sXpathParent, string sArrayName, string sValueName, string[] values, string sCryptoReferenceName )
        {
            lock( m_syncroot )
            {
                // CreateElement reuses the existing parent path or builds missing steps.
                var parent = CreateElement( sXpathParent );
                // The document node is needed to create elements owned by this tree.
                var doc = m_root.SelectSingleNode( "/" ) as System.Xml.XmlDocument;
                var elem = doc.CreateElement( sArrayName );
                parent.AppendChild( elem );
                RALLAVIO.Security.Cryptography.ICryptoProvider crypto = null;
                RALLAVIO.Security.Cryptography.Cryptographer cryptographer = null;
                if( sCryptoReferenceName != null )
                {
                    // The key name is recorded on the array element itself, so SetStringArray
                    // later encrypts replacement items with the same key.
                    elem.SetAttribute( tag.crypto_key_ref, sCryptoReferenceName );
                    crypto = (RALLAVIO.Security.Cryptography.ICryptoProvider)m_CryptoProviders[sCryptoReferenceName];
                    cryptographer = new RALLAVIO.Security.Cryptography.Cryptographer( crypto );
                }

                // Example: parent "/configuration/lists", name "hosts" and values ["a","b"] give
                // <lists><hosts><value>a</value><value>b</value></hosts></lists>.
                foreach( string s in values )
                {
                    var e = doc.CreateElement( sValueName );
                    elem.AppendChild( e );
                    if( cryptographer != null )
                    {
                        e.SetAttribute( tag.crypto_key_ref, sCryptoReferenceName );
                        e.AppendChild( this.CData( cryptographer.EncryptToBase64Text( s ) ) );
                    }
                    else
                    {
                        e.AppendChild( this.CData( s ) );
                    }
                }

            }
        }

         /// <summary>
         /// Returns the text of every child element of the array, whatever its name; throws when
         /// the array element is missing.
         /// </summary>
         public string[] GetStringArray( string sXpathArrayXmlElement )
         {
             lock( m_syncroot )
             {
                 var elem = GetNode( sXpathArrayXmlElement ) as System.Xml.XmlElement;
                 if( elem == null )
                 {
                     throw new ArgumentException( 
                         "XML Element with the specified path not found", sXpathArrayXmlElement );
                 }

                 return GetStrings( sXpathArrayXmlElement + "/*" );
             }
         }

        /// <summary>
        /// Returns the default array, not an empty one, when the path does not match an element.
        /// </summary>
        public string[] GetStringArray(string sXpathArrayXmlElement, string[] default_array)
        {
            lock( m_syncroot )
            {
                var elem = GetNode( sXpathArrayXmlElement ) as System.Xml.XmlElement;
                if( elem == null )
                {
                    return default_array;
                }

                return GetStrings( sXpathArrayXmlElement + "/*" );
            }
        }

        /// <summary>
        /// Replaces the array of strings in the config file.
        /// </summary>
        /// <param name="sXPathArrayXmlElement">XPath of the array XML element.</param>
        /// <param name="values">The values.</param>
        public void SetStringArray( string sXPathArrayXmlElement, string[] values )
        {
            SetStringArray(sXPathArrayXmlElement, "value", values);
        }

        /// <summary>
        /// Replaces only the children named sValueName; other children stay, and the new items are
        /// appended after them.
        /// </summary>
        public void SetStringArray( string sXPathArrayXmlElement, string sValueName, string[] values )
        {
            lock( m_syncroot )
            {
                var elem = GetNode( sXPathArrayXmlElement ) as System.Xml.XmlElement;
                if( elem == null )
                {
                    throw new ArgumentException( 
                        "XML Element with the specified path not found", 
                        sXPathArrayXmlElement );
                }

                // The old items, named sValueName, are removed and the new ones take their place.
                var nl = elem.SelectNodes( sValueName );
                // The node list is fully built before the loop, so removing items while iterating
                // does not skip any.
                foreach( XmlNode n in nl )
                {
                    elem.RemoveChild( n );
                }

                // GetAttribute returns an empty string when the attribute is missing, which the
                // IsNullOrEmpty test treats as no encryption.
                var key_name = elem.GetAttribute(tag.crypto_key_ref);
                RALLAVIO.Security.Cryptography.ICryptoProvider crypto = null;
                RALLAVIO.Security.Cryptography.Cryptographer cryptographer = null;
                // New items take their key from the array element, not from the removed items.
                if(!string.IsNullOrEmpty(key_name))
                {
                    crypto = (RALLAVIO.Security.Cryptography.ICryptoProvider)m_CryptoProviders[key_name];
                    cryptographer = new RALLAVIO.Security.Cryptography.Cryptographer(crypto);
                }

                var doc = m_root.SelectSingleNode( "/" ) as System.Xml.XmlDocument;
                foreach( string s in values )
                {                    
                    var e = doc.CreateElement( sValueName );
                    elem.AppendChild( e );
                    if( cryptographer != null )
                    {
                        e.SetAttribute(tag.crypto_key_ref, key_name);
                        e.AppendChild(this.CData(cryptographer.EncryptToBase64Text(s)));
                    }
                    else
                    {
                        e.AppendChild( this.CData( s ) );
                    }
                }
            }
        }

        #endregion


        #region String values
        /// <summary>
        /// Adds the string attribute.
        /// </summary>
        /// <param name="sXpath">XPath of the element.</param>
        /// <param name="sName">Name of the attribute.</param>
        /// <param name="sValue">The value.</param>
        public void AddStringAttribute( string sXpath, string sName, string sValue )
        {
            // Creates missing elements along the path, then sets the attribute, overwriting an
            // existing value.
            lock ( m_syncroot )
            {
                var elem = CreateElement( sXpath );
                elem.SetAttribute( sName, sValue );
            }
        }


        /// <summary>
        /// Adds string elements.
        /// </summary>
        /// <param name="sXpathParent">XPath of the parent element.</param>
        /// <param name="sName">Name of the elements.</param>
        /// <param name="values">The values.</param>
        public void AddStringElements( string sXpathParent, string sName, string[] values )
        {
             // Each value is added by a separate call, so the parent path is resolved once per
             // value and each call takes the lock separately.
             foreach( string s in values )
             {
                 AddStringElement( sXpathParent, sName, s );
             }
        }

        /// <summary>
        /// Same as above, with every value encrypted with the named key.
        /// </summary>
        public void AddStringElements(string sXpathParent, string sName, string[] values, string sCryptoReferenceName)
        {
            foreach (string s in values)
            {
                AddStringElement(sXpathParent, sName, s, sCryptoReferenceName);
            }
        }
        

        /// <summary>
        /// Adds a string element.
        /// </summary>
        /// <param name="sXpath">XPath of the parent element.</param>
        /// <param name="sName">Name of the element.</param>
        /// <param name="sValue">The value.</param>
        public XmlElement AddStringElement( string sXpath, string sName, string sValue )
        {
            return AddStringElement( sXpath, sName, sValue, null );
        }


        public XmlElement AddStringElement(string sXpath, string sName, string sValue, string sCryptoReferenceName)
        {
            return AddStringElementWithId( sXpath, sName, sValue, sCryptoReferenceName, null );
        }

        public XmlElement AddStringElementWithId(string sXpath, string sName, string sValue, string sId)
        {
            return AddStringElementWithId(sXpath, sName, sValue, null, sId);
        }

        /// <summary>
        /// Creates the parent path if needed, then appends a new element holding the value,
        /// encrypted when a key name is given, with optional crypto_key_ref and id attributes.
        /// </summary>
        public XmlElement AddStringElementWithId( string sXpath, string sName, string sValue, string sCryptoReferenceName, string sId  )
        {
            lock ( m_syncroot )
            {
                // Existing elements on the path are reused; only missing steps are appended.
                var node = CreateElement( sXpath );
                
                //-----------------------
                // Encrypt value
                //-----------------------
                if (sCryptoReferenceName != null)
                {
                    // The key must be in the provider table; an unknown name gives null, which is
                    // passed to the Cryptographer as is.
                    RALLAVIO.Security.Cryptography.ICryptoProvider enc = (RALLAVIO.Security.Cryptography.ICryptoProvider)m_CryptoProviders[ sCryptoReferenceName ]; 
                    var cryptographer = new RALLAVIO.Security.Cryptography.Cryptographer( enc );
                    sValue = cryptographer.EncryptToBase64Text( sValue );
                }
    
                // Created in the root's owner document so it can be appended to the parent found
                // above.
                var newelem = m_root.OwnerDocument.CreateElement( sName );
                // Base64 output may contain '/', which is in the listed characters, so encrypted
                // values often end up in CDATA sections.
                newelem.AppendChild( this.CData( sValue ) );
                
                var ret = node as System.Xml.XmlElement;
                ret.AppendChild( newelem );

                // The attribute marks the element for decryption by GetString and for
                // re-encryption by SetStringValue.
                if(sCryptoReferenceName != null)
                {
                    newelem.SetAttribute(tag.crypto_key_ref, sCryptoReferenceName);
                }

                if (sId != null)
                {
                    // The id names the element for AddNameValuePair and crypto key lookups;
                    // existing elements with the same id are not checked.
                    newelem.SetAttribute("id", sId);
                }
                
                return newelem;
            }
        }
        #endregion


        #region CreateCryptoKeyFile
        /// <summary>
        /// Returns the current user's roaming application data folder, as reported by Environment.
        /// </summary>
        public static string GetApplicationDataFolder()
        {
            return Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        }

        /// <summary>
        /// Example: dir "keys" and name_base "main" give the path keys/main.key on the platform's
        /// separator.
        /// </summary>
        public static void CreateCryptoKeyFile(string dir, string name_base)
        {
            CreateCryptoKeyFile(Path.Combine(dir, name_base + ".key"));
        }

        /// <summary>
        /// A new provider is created and its key saved by KeyFile to the given path.
        /// </summary>
        public static void CreateCryptoKeyFile(string path)
        {
            RALLAVIO.Security.Cryptography.ICryptoProvider crypto_provider = new RALLAVIO.Security.Cryptography.Symmetric.RijndaelProvider();
            var keyfile = new RALLAVIO.Security.Cryptography.KeyFile(path, crypto_provider);
            keyfile.Save();
        }

        /// <summary>
        /// Creates the XmlElement based on XPath
        /// </summary>
        /// <param name="sXpath">The xpath.</param>
        /// <returns>The existing or newly created element</returns>
        public System.Xml.XmlElement CreateElement(string sXpath)
        {
            // Splitting on '/' gives the step names; a leading slash gives an empty first entry
            // and a leading // two.
            string[] path = sXpath.Split( new char[]{ '/' } );

            // For "//a/b" the split is ["", "", "a", "b"]: the first named element a anywhere in
            // the document is found, then b is found or created beneath it.
            if (sXpath.StartsWith("//"))
            {
                if (path.Length > 2)
                {
                    // Only the first step after // is searched; it must already exist, since there
                    // is no parent to create it under.
                    var node = m_root.SelectSingleNode("//" + path[2]);
                    if (node != null)
                    {
                        if (node is XmlElement)
                        {
                            if (path.Length > 2)
                            {
                                return CreateElement((System.Xml.XmlElement)node, path, 3);
                            }
                            else
                            {
                                return (System.Xml.XmlElement)node;
                            }
                        }
                        else
                        {
                            throw new Exception(string.Format("XPATH: '{0}' must point to an XmlElement", sXpath));
                        }
                    }
                    else
                    {
                        throw new Exception(string.Format("XmlElement not found: '//{0}'", path[2]));
                    }
                }
                else
                {
                    throw new Exception(string.Format("Invalid XPATH: '{0}'", sXpath));
                }

            }
            else if (sXpath.StartsWith("/"))
            {
                // For "/configuration/x/y" the split is ["", "configuration", "x", "y"], so
                // creation starts at index 2 under the root.
                if (path.Length < 2)
                {
                    throw new Exception(string.Format("Invalid XPATH: '{0}'", sXpath));
                }

                // The first step must name the root; paths under a differently named root throw
                // instead of creating a second root.
                if (path[1] != m_root.Name)
                {
                    throw new Exception(string.Format("Invalid name of the root node: '{0}'", sXpath));
                }
                return this.CreateElement(m_root, path, 2);
            }
            else
            {
                // Relative path "a/b" splits into ["a", "b"]: a must already exist directly under
                // the root, and b is then found or created under it. Split always yields at least
                // one entry, so the else branch below is not reached.
                if (path.Length > 0)
                {
                    var node = m_root.SelectSingleNode(path[0]);
                    if (node != null && node is XmlElement)
                    {
                        if (path.Length > 1)
                        {
                            return CreateElement((System.Xml.XmlElement)node, path, 1);
                        }
                        else
                        {
                            return (System.Xml.XmlElement)node;
                        }
                    }
                    else
                    {
                        throw new Exception(string.Format("Invalid XPATH: '{0}'", path[0]));
                    }
                }
                else
                {
                    throw new Exception(string.Format("Invalid XPATH: '{0}'", sXpath));
                }
            }
        }

        protected System.Xml.XmlElement CreateElement(System.Xml.XmlElement parent, string[] path, int ind)
        {
            // Each step takes the first matching child. When the match is not an element (for
            // example an attribute step), a new element with that step name is appended instead.
            // With no step left, the parent is the element asked for.
            if (ind >= path.Length)
                return parent;
            // SelectSingleNode evaluates each step as an XPath expression, so a step like item[2]
            // is matched as a query but would be created as an element with that literal name,
            // which the XML API rejects.
            var temp = parent.SelectSingleNode(path[ind]);
            if (temp != null)
            {
                if (temp is XmlElement)
                {
                    if (path.Length - ind > 1)
                    {
                        return CreateElement((System.Xml.XmlElement)temp, path, ind + 1);
                    }
                    else
                    {
                        return (System.Xml.XmlElement)temp;
                    }
                }
                else
                {
                    var e = parent.OwnerDocument.CreateElement(path[ind]);
                    parent.AppendChild(e);
                    if (path.Length - ind> 1)
                    {
                        return CreateElement(e, path, ind + 1);
                    }
                    else
                    {
                        return e;
                    }
                }
            }
            else
            {
                var e = parent.OwnerDocument.CreateElement(path[ind]);
                parent.AppendChild(e);
                if (path.Length - ind > 1)
                {
                    return CreateElement(e, path, ind + 1);
                }
                else
                {
                    return e;
                }
            }
        }

        /// <summary>
        /// Removes the node found through references, so deleting a reference element's path
        /// removes the target; unlike DeleteNode, nothing is thrown when the path is missing.
        /// </summary>
        public void Delete(string sXpath)
        {
            lock ( m_syncroot )
            {
                XmlNode node = this.GetNode( sXpath );
                if( node != null )
                {
                    var parent = node.ParentNode;
                    if( node is System.Xml.XmlAttribute )
                    {
                        // An attribute's ParentNode is null, so it is removed from its owning
                        // element. Delete does nothing when the path matches nothing.
                        ((System.Xml.XmlAttribute)node).OwnerElement.Attributes.Remove( (System.Xml.XmlAttribute)node );
                    }
                    else
                    {
                        parent.RemoveChild( node );
                    }
                }
            }
        }

        #endregion

        #region Configuration objects        
        /// <summary>
        /// Uses the raw match without following references and returns the default when the match
        /// is missing or not an element.
        /// </summary>
        [Obsolete( "GetConfigObject method is obsolete. Use the GetObject method instead.", false )]
        public IConfigurationObject GetConfigObject( string sXpath, IConfigurationObject default_object )
        {
            lock ( m_syncroot )
            {
                var node = m_root.SelectSingleNode( sXpath );
                if ( node != null && node is System.Xml.XmlElement )
                {
                    return this.GetConfigObject( node as System.Xml.XmlElement );
                }
                else
                {
                    return default_object;
                }
            }            
        }

        /// <summary>
        /// Throws ArgumentException when the path matches nothing or matches a non-element.
        /// </summary>
        [Obsolete( "Use the GetObject method instead.", false )]
        public IConfigurationObject GetConfigObject( string sXpath )
        {
            lock ( m_syncroot )
            {
                var node = m_root.SelectSingleNode( sXpath );
                if ( node != null && node is System.Xml.XmlElement )
                {
                    return this.GetConfigObject( node as System.Xml.XmlElement );
                }

                throw new ArgumentException( "XML Element does not exist", sXpath );
            }
        }

        /// <summary>
        /// The factory decides how to build the object from the element.
        /// </summary>
        [Obsolete( "Use the GetObject method instead.", false )]
        public IConfigurationObject GetConfigObject( System.Xml.XmlElement elem )
        {
            lock ( m_syncroot )
            {
                return m_configfact.CreateObject( elem );
            }
        }

        /// <summary>
        /// GetNodes may return non-elements; these arrive as null through the as cast.
        /// </summary>
        [Obsolete("Use the GetObjects method instead.", false)]
        public IConfigurationObject[] GetConfigObjects(string sXpath)
        {
            lock ( m_syncroot )
            {
                var nl = this.GetNodes( sXpath );
                IConfigurationObject[] cobj = new IConfigurationObject[nl.Count];
                for( int i=0; i<nl.Count; i++ )
                {
                    var o = this.GetConfigObject( nl[i] as System.Xml.XmlElement );
                    cobj[i] = o;
                }
                return cobj;
            }
        }

        /// <summary>
        /// Throws when the path is missing; references are followed, unlike
        /// GetObject&lt;T&gt;(string).
        /// </summary>
        public T GetObject<T>(string sXPath, string sClassMapXPath)
        {
            System.Xml.XmlNode node = GetNode(sXPath);
            if (node != null)
            {
                return this.GetObject<T>((XmlElement)node, sClassMapXPath);
            }
            else
            {
                throw new Exception("Setting with the following XPath not found: " + sXPath);
            }
        }

        /// <summary>
        /// A missing class map path yields null, which only matters when the element carries no
        /// class and assembly information of its own.
        /// </summary>
        public T GetObject<T>(System.Xml.XmlElement elem, string sClassMapXPath)
        {
            System.Xml.XmlNode classmap = GetNode(sClassMapXPath);
            return this.GetObject<T>(elem, (System.Xml.XmlElement)classmap);
        }

        /// <summary>
        /// Builds an object either from class and assembly given on the element or, failing that,
        /// from entries for the element's name in a class map element.
        /// </summary>
        public T GetObject<T>(System.Xml.XmlElement elem, System.Xml.XmlElement classMapElem)
        {
            lock (m_syncroot)
            {
                string sClass;
                string sAssembly;

                //-----------------------------------------
                // Check whether the type information present
                //-----------------------------------------

                var typeNode = elem.SelectSingleNode("@class | class");
                // The union query matches an attribute or a child element; when both exist the
                // attribute comes first in document order and is chosen.
                var assyNode = elem.SelectSingleNode("@assembly | assembly");
                // Both class and assembly must be present on the element; with only one of them
                // the class map is used instead.
                if (typeNode != null && assyNode != null)
                {
                    sClass = typeNode.InnerText;
                    sAssembly = assyNode.InnerText;
                    return this.GetObject<T>(elem, sAssembly, sClass);
                }
                else
                {
                    //---------------------------
                    // Class map reference
                    //---------------------------
                    if (classMapElem == null)
                    {
                        throw new ArgumentException("Class Map Element reference is null");
                    }

                    // Wrapping the map element gives relative queries against it; its constructor
                    // also rebuilds crypto providers from the whole document that owns the map, on
                    // every call.
                    var classmap = new XmlConfig(classMapElem);                                                            
                    // Example: element <db/> and map <map><db class="X" assembly="Y"/></map> give
                    // class X and assembly Y; a map without a db entry throws from GetString.
                    sClass = classmap.GetString(
                        string.Format("{0}/@class", elem.Name) );                             
                    sAssembly = classmap.GetString(
                        string.Format("{0}/@assembly", elem.Name) );
                 
                    return (T)m_configfact.CreateObject(elem, sAssembly, sClass);
                }                
            }
        }

        /// <summary>
        /// Uses the raw match without following references; the class and assembly given override
        /// anything in the XML.
        /// </summary>
        public T GetObject<T>(string sXpath, string sAssembly, string sClass)
        {
            lock ( m_syncroot )
            {
                var node = m_root.SelectSingleNode( sXpath );
                if ( node != null && node is System.Xml.XmlElement )
                {
                    return this.GetObject<T>( node as System.Xml.XmlElement, sAssembly, sClass );
                }

                throw new ArgumentException( "XML Element does not exist", sXpath );
            }
        }

        /// <summary>
        /// The cast to T throws InvalidCastException when the factory builds a different type.
        /// </summary>
        public T GetObject<T>(System.Xml.XmlElement elem, string sAssembly, string sClass)
        {
            lock ( m_syncroot )
            {
                return (T)m_configfact.CreateObject(elem, sAssembly, sClass);
            }
        }

        /// <summary>
        /// Uses the raw match, so reference elements are passed to the factory unresolved.
        /// </summary>
        public T GetObject<T>(string sXpath)
        {
            lock (m_syncroot)
            {
                var node = m_root.SelectSingleNode(sXpath);
                if (node != null && node is System.Xml.XmlElement)
                {
                    return this.GetObject<T>(node as System.Xml.XmlElement);
                }

                throw new ArgumentException("XML Element does not exist", sXpath);
            }
        }

        /// <summary>
        /// Missing or non-element matches return the default; a factory failure still throws.
        /// </summary>
        public T GetObject<T>(string sXpath, T defaultObject)
        {
            lock ( m_syncroot )
            {
                var node = m_root.SelectSingleNode( sXpath );
                if( node != null && node is System.Xml.XmlElement )
                {
                    return this.GetObject<T>( node as System.Xml.XmlElement );
                }

                return defaultObject;
            }
        }

        /// <summary>
        /// The factory chooses the type from the element alone.
        /// </summary>
        public T GetObject<T>(System.Xml.XmlElement elem)
        {
            lock ( m_syncroot )
            {
                return (T)m_configfact.CreateObject(elem);
            }
        }


        /// <summary>
        /// List capacity is set from the match count; the order follows GetNodes.
        /// </summary>
        public List<T> GetObjects<T>(string sXpath)
        {
            lock (m_syncroot)
            {
                var nl = this.GetNodes(sXpath);
                List<T> cobjList = new List<T>( nl.Count );
                for (int i = 0; i < nl.Count; i++)
                {
                    T o = this.GetObject<T>(nl[i] as System.Xml.XmlElement);
                    cobjList.Add(o);
                }
                return cobjList;
            }
        }

        /// <summary>
        /// Every element is built with the same class and assembly.
        /// </summary>
        public List<T> GetObjects<T>(string sXpath, string sAssembly, string sClass)
        {
            lock ( m_syncroot )
            {
                var nl = this.GetNodes( sXpath );
                List<T> cobjList = new List<T>( nl.Count );
                for( int i=0; i<nl.Count; i++ )
                {
                    T o = this.GetObject<T>( nl[i] as System.Xml.XmlElement, sAssembly, sClass );
                    cobjList.Add( o );
                }
                return cobjList;
            }
        }

        /// <summary>
        /// Each element is resolved separately, so some can carry their own class and assembly
        /// while others use the map.
        /// </summary>
        public List<T> GetObjects<T>(string sXpath, System.Xml.XmlElement classMapElement)
        {
            lock( m_syncroot )
            {
                var nl = this.GetNodes( sXpath );
                List<T> cobjList = new List<T>( nl.Count );

                for( int i=0; i<nl.Count; i++ )
                {
                    var node = (XmlElement)nl[i];
                    T o = this.GetObject<T>( node, classMapElement );
                    cobjList.Add( o );
                }
                return cobjList;
            }
        }

        /// <summary>
        /// The class map path is resolved once for all elements; a missing map gives null, accepted
        /// as long as every element names its own class and assembly.
        /// </summary>
        public List<T> GetObjects<T>(string sXpath, string sClassMapXPath)
        {
            XmlElement classmap = (XmlElement)GetNode(sClassMapXPath);
            return this.GetObjects<T>(sXpath, classmap);
        }

        /// <summary>
        /// Creates the parent path if needed, has the factory describe the object as an element,
        /// and appends a copy under the parent.
        /// </summary>
        public System.Xml.XmlElement AddConfigObject( string sXpath, IWritableConfigurationObject cobj, string sName )
        {
            var node = CreateElement( sXpath );
            var ret = node as System.Xml.XmlElement;
            // The factory's element may belong to another document, which is why it is imported
            // before being appended.
            var node2 = m_configfact.CreateConfigurationObjectElement(cobj, sName);
            var doc = m_root.SelectSingleNode( "/" ) as System.Xml.XmlDocument;
            // ImportNode with deep set copies the whole subtree into this document; the returned
            // element is the appended copy, not the factory's original.
            return ret.AppendChild( doc.ImportNode( node2, true ) ) as System.Xml.XmlElement;
        }        
        #endregion


        #region NameValuePair
        /// <summary>
        /// Stores the pair as a pair element whose id attribute holds the name.
        /// </summary>
        public XmlElement AddNameValuePair( string sXpathParent, NameValuePair pair )
        {
            return AddNameValuePair(sXpathParent, pair.Name, pair.Value);
        }

        /// <summary>
        /// Example: name "host" and value "db1" give &lt;pair id="host"&gt;db1&lt;/pair&gt; under
        /// the parent.
        /// </summary>
        public XmlElement AddNameValuePair( string sXpathParent, string sParameterName, string sValue )
        {
            return AddStringElementWithId( sXpathParent, "pair", sValue, sParameterName );
        }

        /// <summary>
        /// Same as above with a caller-chosen element name.
        /// </summary>
        public XmlElement AddNameValuePair( string sXpathParent, string sPairElementName, string sParameterName, string sValue )
        {
            return AddStringElementWithId( sXpathParent, sPairElementName, sValue, sParameterName );
        }

        /// <summary>
        /// Encrypts the value with the named key; the element name is pair.
        /// </summary>
        public XmlElement AddNameValuePair(string sXpathParent, NameValuePair pair, string sCryptoReferenceName)
        {
            return AddNameValuePair(sXpathParent, pair, "pair", sCryptoReferenceName);
        }

        public XmlElement AddNameValuePair(string sXpathParent, NameValuePair pair, string sPairElementName, string sCryptoReferenceName)
        {
            return AddNameValuePair(sXpathParent, sPairElementName, pair.Name, pair.Value, sCryptoReferenceName);
        }

        /// <summary>
        /// The arguments are reordered into AddStringElementWithId's order: key name before id.
        /// </summary>
        public XmlElement AddNameValuePair(string sXpathParent, string sPairElementName, string sParameterName, string sValue, string sCryptoReferenceName)
        {
            return AddStringElementWithId(sXpathParent, sPairElementName, sValue, sCryptoReferenceName, sParameterName);
        }

        /// <summary>
        /// Updates an existing pair element with the pair's name and value.
        /// </summary>
        public void SetNameValuePair( string sXpath, NameValuePair pair )
        {
            SetNameValuePair( sXpath, pair.Name, pair.Value );
        }

        /// <summary>
        /// Rewrites the value, encrypting it when the element already has a crypto_key_ref, then
        /// overwrites the id attribute with the new name.
        /// </summary>
        public void SetNameValuePair( string sXpath, string sParameterName, string sValue )
        {
            lock ( m_syncroot )
            {
                // References are followed, so a reference element's target is updated; a missing
                // path gives null and lands in the exception branch.
                var node = GetNode( sXpath );
                if( node is System.Xml.XmlElement )
                {
                    var elem = (XmlElement)node;
                    if( elem.HasAttribute( tag.crypto_key_ref ) )
                    {
                        RALLAVIO.Security.Cryptography.ICryptoProvider enc = (RALLAVIO.Security.Cryptography.ICryptoProvider)m_CryptoProviders[elem.GetAttribute(tag.crypto_key_ref)];
                        var cryptographer = new RALLAVIO.Security.Cryptography.Cryptographer( enc );
                        var value = cryptographer.EncryptToBase64Text( sValue );
                        // The new value replaces the existing content, and the id attribute must
                        // already exist on the element.
                        node.InnerText = string.Empty;
                        node.AppendChild( this.CData( value ) );
                    }
                    else
                    {
                        node.InnerText = string.Empty;
                        node.AppendChild( this.CData( sValue ) );
                    }
                
                    var named = elem.SelectSingleNode( "@id" );
                    named.InnerText = sParameterName;
                }
                else
                {
                    throw new ArgumentException( "XML Node must be an XML element", sXpath );
                }
            }
        }

		/// <summary>
		/// Throws when the path is missing or matches a non-element; the overload with a default
		/// returns the default instead.
		/// </summary>
		public NameValuePair GetNameValuePair( string sXpath )
		{
			lock( m_syncroot )
			{
			    NameValuePair ret = null;
			    XmlNode node = GetNode(sXpath);
			    if (node != null && node is System.Xml.XmlElement)
			    {
			        ret = GetNameValuePair(node);
			    }
			    else
			    {
			        throw new ArgumentException("XPath does not exist or does not specify an XML element", sXpath);
			    }

			    return ret;
			}
		}

		/// <summary>
		/// The default covers both a missing path and a non-element match.
		/// </summary>
		public NameValuePair GetNameValuePair( string sXpath, NameValuePair DefaultPair )
		{
			lock( m_syncroot )
			{
			    XmlNode node = GetNode(sXpath);
			    if (node == null || node is System.Xml.XmlElement == false)
			    {
			        return DefaultPair;
			    }

			    return GetNameValuePair(node);
			}
		}

        /// <summary>
        /// Builds a pair from the id attribute, or the name attribute when there is no id, and the
        /// plain or decrypted element text. Example: &lt;pair name="host"&gt;db1&lt;/pair&gt; gives
        /// ("host", "db1").
        /// </summary>
        protected NameValuePair GetNameValuePair(XmlNode node)
        {
            if (node is XmlElement)
            {
                var ix = node as XmlElement;
                string sName;
                // When neither attribute exists the name is an empty string, since GetAttribute
                // returns String.Empty.
                if (ix.HasAttribute("id"))
                {
                    sName = ix.GetAttribute("id");
                }
                else
                {
                    sName = ix.GetAttribute("name");
                }
                var sValue = GetStringValue(node);
                return new NameValuePair(sName, sValue);
            }
            throw new ArgumentException("XML node for a name-value pair must be an XML Element");
        }

        /// <summary>
        /// Non-element nodes in the result throw from GetNameValuePair, so the whole call fails.
        /// </summary>
        public NameValuePair[] GetNameValuePairs( string sXpath )
        {
            NameValuePair[] ret = null;
            XmlNodeList nodes = GetNodes( sXpath );
            ret = new NameValuePair[nodes.Count];
            for( int i=0; i<nodes.Count; i++ )
            {
                ret[i] = GetNameValuePair( nodes[i] );
            }
            return ret;
        }

        /// <summary>
        /// Keys are element names and values their InnerText, without decryption; non-element
        /// matches are skipped.
        /// </summary>
        public Dictionary<string, string> GetDictionary(string sXpath)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            var nodes = GetNodes(sXpath);
            for(int i=0; i<nodes.Count; i++)
            {
                if (nodes[i] is System.Xml.XmlElement)
                {
                    var elem = nodes[i] as System.Xml.XmlElement;
                    // A later element with the same name overwrites the earlier entry. Example:
                    // <a>1</a><a>2</a> gives a = "2".
                    ret[elem.Name] = elem.InnerText;
                }
            }
            return ret;
        }
        #endregion




        #region Function points
        /// <summary>
        /// Throws when the path is missing or matches a non-element.
        /// </summary>
        public FunctionPoint GetFunctionPoint( string sXpath )
        {
            lock( m_syncroot )
            {
                FunctionPoint p = null;
                XmlNode node = GetNode( sXpath );
                if( node != null && node is System.Xml.XmlElement )
                {
                    p = GetFunctionPoint( node );
                }
                else
                {
                    throw new ArgumentException( "XPath does not exist or does not specify an XML element", sXpath );
                }
                return p;
            }
        }

        /// <summary>
        /// A missing path or non-element match gives the default; bad numbers in an existing
        /// element still throw.
        /// </summary>
        public FunctionPoint GetFunctionPoint( string sXpath, FunctionPoint DefaultPoint )
        {
            lock( m_syncroot )
            {
                XmlNode node = GetNode( sXpath );
                if( node == null || ( node is System.Xml.XmlElement == false ) )
                {
                    return DefaultPoint;
                }

                return GetFunctionPoint( node );
            }
        }

        /// <summary>
        /// Reads x from the argument attribute and y from the element text, decrypted when needed.
        /// Example: &lt;p argument="2"&gt;4.5&lt;/p&gt; gives the point (2, 4.5).
        /// </summary>
        protected FunctionPoint GetFunctionPoint( XmlNode node )
        {
            if( node is XmlElement )
            {
                var ix = node as XmlElement;                
                string fx = ix.GetAttribute( "argument" );

                var sValue = GetStringValue( node );
               
                return new FunctionPoint( Convert.ToDouble(fx), Convert.ToDouble(sValue) );
            }
            else
            {
                throw new ArgumentException( "XML node for a name-value pair must be an XML Element" );
            }
        }

        /// <summary>
        /// One bad point makes the whole call throw.
        /// </summary>
        public FunctionPoint[] GetFunctionPoints( string sXpath )
        {
            FunctionPoint[] ret = null;
            XmlNodeList nodes = GetNodes( sXpath );
            ret = new FunctionPoint[nodes.Count];
            for( int i=0; i<nodes.Count; i++ )
            {
                ret[i] = GetFunctionPoint( nodes[i] );
            }
            return ret;
        }
        #endregion

        #region String resources
        /// <summary>
        /// The null version becomes "default" further down; args fill placeholders in the resource
        /// text.
        /// </summary>
        public string GetDefaultStringResourceWithArguments( string sResourceId, params object[] args )
        {
            return GetStringResource( sResourceId, null, args );
        }

        /// <summary>
        /// Passing object[] binds to the params overload at its end, which formats the text.
        /// </summary>
        public string GetStringResourceWithArguments( string sResourceId, string sVersion, params object[] args )
        {
            return GetStringResource( sResourceId, sVersion, args );
        }

        public string GetDefaultStringResource( string sResourceId )
        {
            return GetStringResource( sResourceId, null );
        }

        public string GetStringResource( string sResourceId, string sVersion )
        {
            // The id is placed between single quotes in the XPath, so an id containing a single
            // quote makes the query invalid and throws.
            var nd = GetNode( string.Format( @"//string_resources/string[@resource_id='{0}']", sResourceId ) );
            return this.GetStringResource( sResourceId, sVersion, nd );
        }

        /// <summary>
        /// With three string arguments this overload wins over the params one, so the third string
        /// is a fallback, not a format argument.
        /// </summary>
        public string GetStringResource( string sResourceId, string sVersion, string sDefaultValue )
        {
            // Every exception, from a missing resource to an invalid XPath, results in the
            // fallback.
            try
            {
                var nd = GetNode( string.Format( @"//string_resources/string[@resource_id='{0}']", sResourceId ) );
                return this.GetStringResource( sResourceId, sVersion, nd );
            }
            catch( Exception )
            {
                return sDefaultValue;
            }
        }

        /// <summary>
        /// Picks the value element for the version, falling back to default_value, and returns its
        /// content as markup.
        /// </summary>
        protected string GetStringResource( string sResourceId, string sVersion, XmlNode node )
        {
            // An empty or null version means the value element with version="default";
            // default_value is tried only when that is missing.
            if( sVersion == null || sVersion == string.Empty )
            {
                sVersion = "default";
            }

            if( node == null )
            {
                throw new ArgumentException( "XML node for string resource must not be null", sResourceId );
            }

            if( !(node is XmlElement) )
            {
                throw new ArgumentException( "XML Node for string resource must be an XML Element", sResourceId );
            }

            // Example: version "en" selects <value version="en">; if none exists, <default_value>
            // is used, and without it an exception is thrown.
            var ndversion = node.SelectSingleNode( string.Format( @"value[@version='{0}']", sVersion ) );
            if( ndversion == null )
            {
                ndversion = node.SelectSingleNode( "default_value" );
            }

            if( ndversion == null )
            {
                throw new ArgumentException( "Default value is not specified in a string resource", sResourceId );
            }

            return GetXmlValue( ndversion );
        }

        /// <summary>
        /// Builds the query from six parts, tries the requested version and then the version
        /// attribute value "default", and returns the content as markup.
        /// </summary>
        public string GetXmlResource( string sXpathResourceElements, string sResourceIdAttributeName, string sResourceId, string sValueAttributeName, string sVersionAttributeName, string sVersion )
        {
            if( sVersion == null || sVersion == string.Empty )
            {
                sVersion = "default";
            }

            // Example: ("//resources/res", "id", "welcome", "version", "id", "en") gives
            // //resources/res[@id='welcome']/version[@id='en'].
            string sQuery = "{0}[@{1}='{2}']/{3}[@{4}='{5}']";
            var sXpath = string.Format( sQuery, sXpathResourceElements, sResourceIdAttributeName, sResourceId, sValueAttributeName, sVersionAttributeName, sVersion );
            var nd = GetNode( sXpath );
            if( nd == null )
            {
                string sQuery2 = "{0}[@{1}='{2}']/{3}[@{4}='default']";
                var sXpath2 = string.Format( sQuery2, sXpathResourceElements, sResourceIdAttributeName, sResourceId, sValueAttributeName, sVersionAttributeName );
                nd = GetNode( sXpath2 );
                if( nd == null )
                {
                    throw new ArgumentException( string.Format( "XML resource not found or does not have a default value: {0}", sXpath ) );
                }
            }

            return GetXmlValue( nd );
        }

        /// <summary>
        /// Value elements are named version and carry the version in their id attribute.
        /// </summary>
        public string GetXmlResource( string sXpathResourceElements, string sResourceId, string sVersion )
        {
            return this.GetXmlResource( sXpathResourceElements, "id", sResourceId, "version", "id", sVersion );
        }

        /// <summary>
        /// Asks for the default version straight away, so the first and the fallback queries are
        /// the same.
        /// </summary>
        public string GetXmlResource( string sXpathResourceElements, string sResourceId )
        {
            return this.GetXmlResource( sXpathResourceElements, "id", sResourceId, "version", "id", "default" );
        }

        /// <summary>
        /// The resource text is the format string, so literal braces in it must be doubled or
        /// string.Format throws.
        /// </summary>
        public string GetStringResource( string sResourceId, string sVersion, params object[] args )
        {
            return string.Format( GetStringResource( sResourceId, sVersion ), args );
        }
        #endregion



        #region Disposable
            
        /// <summary>
        /// Only the watcher holds resources; the tree stays usable after Dispose.
        /// </summary>
        public void Dispose()
        {
            if( m_watcher != null )
                m_watcher.Dispose();
        }

        #endregion


        #region Internal stuff
        /// <summary>
        /// Static, so one lock serializes every instance in the process; being a Monitor it is
        /// re-entrant, which lets locked members call each other.
        /// </summary>
        protected static Object m_syncroot = new object();

        // illegal chars:  <, >, &, ", ', / 
        protected static readonly char[] xml_illegal_chars = new char[]{ '<', '>', '&', '"', '\'', '/' };
        #endregion
    
    }
}
