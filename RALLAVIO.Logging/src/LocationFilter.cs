using System.Collections.Specialized;
using RALLAVIO.Common;
using RALLAVIO.Configuration;
using System.Xml;
using System;

namespace RALLAVIO.Logging
{
	////		<logLocationFilter files="LocationFilter.cs">
	////			<config>
	////				<include>
	////					<starts_with>StoreAdmin.PL_UF</starts_with>
	////					<starts_with>CreateAdminTables</starts_with>
	////					<contains>Insert</contains>
	////				</include>
	////				<exclude>
	////					<contains>Delete</contains>
	////				</exclude>
	////			</config>
	////		</logLocationFilter>
	public class LocationFilter : ILocationFilter, IConfigurationObject
	{
		public string m_sId;

		/// <summary>
		/// An entry passes if the include rules are empty or any include pattern matches, and no
		/// exclude pattern matches. Exclude always wins over include.
		/// </summary>
		public bool Passed(string sLocation)
		{
			// Example: include starts_with "StoreAdmin", exclude contains "Delete".
			// "StoreAdmin.Insert" passes, "StoreAdmin.Delete" fails, and "Other.Insert" fails.
			bool bIncluded = false;
			
			if(! Include.IsEmpty)
			{	
				///// Determine whether this log entry passes the Include filter
				if(! bIncluded &&(Include.StartsWith != null))
				{
					int nNum = Include.StartsWith.Count;
					for(int i=0; i<nNum; i++)
					{
						// Matching uses culture-sensitive and case-sensitive string comparisons. A
						// null sLocation throws here once any include or exclude rule exists.
						if(sLocation.StartsWith(Include.StartsWith[i]))
						{
							bIncluded = true;
							break;
						}
					}
				}		

				if(! bIncluded && (Include.EndsWith != null))
				{					
					int nNum = Include.EndsWith.Count;
					for(int i=0; i<nNum; i++)
					{
						if(sLocation.EndsWith(Include.EndsWith[i]))
						{
							bIncluded = true;
							break;
						}
					}
				}		

				if(! bIncluded && (Include.Contains != null))
				{					
					int nNum = Include.Contains.Count;
					for(int i=0; i<nNum; i++)
					{
						int nIndex = sLocation.IndexOf(Include.Contains[i]);
						if(nIndex >= 0)
						{
							bIncluded = true;
							break;
						}
					}
				}
			}
			else
			{
				/// Nothing to include. By default - include.
				/// Nothing to include means *include all*
				bIncluded = true;
			}

			if(bIncluded)
			{
				if(! Exclude.IsEmpty)
				{	
					// Exlude.Isempty is true when there are no Exclude filters
					// Exclude.Isempty is false - when there is aleast one Exclude filter
					bool bExcluded = false;
					
					///// Determine whether this log entry passes the Exclude filter
					if(! bExcluded &&(Exclude.StartsWith != null))
					{
						int nNum = Exclude.StartsWith.Count;
						for(int i=0; i<nNum; i++)
						{
							if(sLocation.StartsWith(Exclude.StartsWith[i]))
							{
								bExcluded = true;
								break;
							}
						}
					}		

					if(! bExcluded && (Exclude.EndsWith != null))
					{					
						int nNum = Exclude.EndsWith.Count;
						for(int i=0; i<nNum; i++)
						{
							if(sLocation.EndsWith(Exclude.EndsWith[i]))
							{
								bExcluded = true;
								break;
							}
						}
					}			
					
					if(! bExcluded && (Exclude.Contains != null))
					{					
						int nNum = Exclude.Contains.Count;
						for(int i=0; i<nNum; i++)
						{
							int nIndex = sLocation.IndexOf(Exclude.Contains[i]);
							if(nIndex >= 0)
							{
								bExcluded = true;
								break;
							}
						}
					}

					if(bExcluded)
					{
						/// if an Exclude rule matches, this log entry 
						/// did not get through the filter, 
						/// even though it might have passed one or more parts of the Include filter
						return false;
					}
					else
					{
						///// Else - if there are Exclude rules, but none haave applied to this log enty,
						//// the Include set of rules settles the issue.
						return true;
					}
				}
				else
				{
					/// Nothing to exclude, i.e. no exclusion rules.
					/// return true solely based on the Include filter rules.
					return true;
				}
			}
			else
			{
				/// 	if(bIncluded)  is FALSE - no concern about the Exclude part.
				return false;
			}
		}

		public IConfigurationView GetView(bool bEditable)
		{
			return null;
		}

		public string Id
		{
			get
			{
				return m_sId;
			}
			set
			{
				m_sId = value;
			}
		}

		public XmlElement GetConfigurationSection(IConfigurationObjectFactory config_factory)
		{
			return null;
		}

		public void Initialize(XmlElement configuration_section)
		{
			// Clear empties the lists and marks them empty, so a filter re-initialized with no
			// include patterns includes all.
			Include.Clear();
			Exclude.Clear();

			XmlConfig config = new XmlConfig(configuration_section);
			m_sId = config.GetString("parent::*/@id", string.Empty);
			// An element present in the config with empty text adds an empty pattern, and an empty
			// pattern matches every location.
			string [] aPatterns = config.GetStrings("include/starts_with");
			if(aPatterns != null && aPatterns.Length > 0)
			{
				Include.AddStartsWith(aPatterns);
			}
			aPatterns = config.GetStrings("include/contains");
			if(aPatterns != null && aPatterns.Length > 0)
			{
				Include.AddContains(aPatterns);
			}
			aPatterns = config.GetStrings("include/ends_with");
			if(aPatterns != null && aPatterns.Length > 0)
			{
				Include.AddEndsWith(aPatterns);
			}
			aPatterns = config.GetStrings("exclude/starts_with");
			if(aPatterns != null && aPatterns.Length > 0)
			{
				Exclude.AddStartsWith(aPatterns);
			}
			aPatterns = config.GetStrings("exclude/contains");
			if(aPatterns != null && aPatterns.Length > 0)
			{
				Exclude.AddContains(aPatterns);
			}
			aPatterns = config.GetStrings("exclude/ends_with");
			if(aPatterns != null && aPatterns.Length > 0)
			{
				Exclude.AddEndsWith(aPatterns);
			}
		}
		public Patterns Include = new Patterns();
		public Patterns Exclude = new Patterns();

		public class Patterns
		{
			public StringCollection StartsWith;
			public StringCollection Contains;
			public StringCollection EndsWith;
			
			public void AddStartsWith(string sPattern)
			{
				if(StartsWith == null)
				{
					StartsWith = new StringCollection();
				}
				// Any pattern makes the list non-empty; Clear sets IsEmpty back to true.
				IsEmpty = false;
				StartsWith.Add(sPattern);
			}
			public void AddStartsWith(string [] patterns)
			{
				foreach(string sStartsWith in patterns)
				{
					AddStartsWith(sStartsWith);
				}
			}

			public void AddContains(string sPattern)
			{
				if(Contains == null)
				{
					Contains = new StringCollection();
				}
				IsEmpty = false;
				Contains.Add(sPattern);
			}				
			public void AddContains(string [] patterns)
			{
				foreach(string sContains in patterns)
				{
					AddContains(sContains);
				}
			}

			public void AddEndsWith(string sPattern)
			{
				if(EndsWith == null)
				{
					EndsWith = new StringCollection();
				}
				IsEmpty = false;
				EndsWith.Add(sPattern);
			}
			public void AddEndsWith(string [] patterns)
			{
				foreach(string sPattern in patterns)
				{
					AddEndsWith(sPattern);
				}
			}
			
			/// <summary>
			/// Keeps the list objects, removes their contents and marks the patterns empty.
			/// </summary>
			public void Clear()
			{
				if(StartsWith != null)
				{
					StartsWith.Clear();
				}
				if(Contains != null)
				{
					Contains.Clear();
				}
				if(EndsWith != null)
				{
					EndsWith.Clear();
				}
				IsEmpty = true;
			}


			/// <summary>
			/// IsEmpty return true if there no Filter Pattens
			/// </summary>
			public bool IsEmpty = true;
		}
	}
}
