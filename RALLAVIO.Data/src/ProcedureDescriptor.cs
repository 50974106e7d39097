namespace RALLAVIO.Data
{
	/// <summary>
	/// Plain holder of a procedure name and its parameter descriptors. It starts with an empty
	/// collection, not null.
	/// </summary>
	public class ProcedureDescriptor : IProcedureDescriptor
	{
    #region Private Members
    protected string m_sProcedureName;
    protected ParamDescriptorCollection m_params = new ParamDescriptorCollection();
    #endregion

    #region Properties
    public string ProcedureName {
      get { return m_sProcedureName; }
      set { m_sProcedureName = value; }
    }
    public ParamDescriptorCollection ParameterDescriptors {
      get { return m_params; }
      set { m_params = value; }
    }
    #endregion

    /// <summary>
    /// Index of the ")" that closes the "(" at nOpenBracket in a procedure definition, past any
    /// "(size)" inside the parameter list; -1 when there is none.
    /// </summary>
    public static int FindParameterListEnd(string sProcDef, int nOpenBracket) {
      for (int i = nOpenBracket + 1, nDepth = 1; nOpenBracket >= 0 && i < sProcDef.Length; i++)
        if (sProcDef[i] == '(') nDepth++; else if (sProcDef[i] == ')' && --nDepth == 0) return i;
      return -1;
    }
  }
}
