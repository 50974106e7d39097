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
  }
}
