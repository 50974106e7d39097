namespace RALLAVIO.Data {
	/// <summary>
	/// Wrapper around stored procedure parameter descriptions used as argument to IDb.CreateProcedureCommand.
	/// </summary>
	public interface IProcedureDescriptor {
		/// <summary>
		/// Argument to IDb.CreateProcedureCommand, which returns null when ParameterDescriptors
		/// holds no entries.
		/// </summary>
		string ProcedureName { get; set; }
		ParamDescriptorCollection ParameterDescriptors { get; set; }
	}
}
