/*
 * Declares a public enum whose members count up from zero, one apart.
 */
namespace SyroMex.DrFoneMac
{
	public enum FunctionModuleID
	{
		kFunctionModuleID_Invalid = 0,
		kFunctionModuleID_Recovery,
		kFunctionModuleID_Transfer,
		kFunctionModuleID_Clone,
		kFunctionModuleID_Repair,
		kFunctionModuleID_Eraser,
		kFunctionModuleID_Unlock,
		kFunctionModuleID_BackupRestore,
		/// <summary>
		/// Implicitly eight, the highest value.
		/// </summary>
		kFunctionModuleID_NewBackupRestore
	};
}
