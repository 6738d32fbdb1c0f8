namespace Renvenia.IntegrationPlugIn
{
	using System;

	/// <summary>
	/// Description of Common.
	/// </summary>
	internal static class Common
	{
		/// <summary>
		/// Object id for project archive service
		/// </summary>
		internal static readonly Guid PROJECTARCHIVESERVICEGUID = new Guid("{F23B52AD-F5EC-4785-BC13-F1FB7F998DB5}");
		
		/// <summary>
		/// Object id for native device description converter factory
		/// </summary>
		internal static readonly Guid NATIVEDEVICEDESCRIPTIONCONVERTERFACTORYGUID = new Guid("{D0F8E825-CB17-4699-AC62-B6878FC5B404}");


		/// <summary>
		/// The command GUIDs below are executed through ICommandManager2.ExecuteCommand, so each
		/// must match the command registered in the environment or the call has no effect.
		/// </summary>
		internal static readonly Guid GUID_DEVICE_VIEW = new Guid("{D9B2B2CC-EA99-4c3b-AA42-1E5C49E65B84}");
		internal static readonly Guid GUID_FILEOPENCOMMAND = new Guid("{9D09E965-6254-46fd-9C21-B27FD2E97B52}");
		internal static readonly Guid GUID_FILECLOSECOMMAND = new Guid("{7B7D5056-5CD3-4132-9E49-D64781BF4A7C}");
		internal static readonly Guid GUID_FILESAVECOMMAND = new Guid("{0E1415D3-E28C-46ec-93B1-10A1D470F9DF}");
		internal static readonly Guid GUID_FILEEXITCOMMAND = new Guid("{CAA0EF1F-6563-49ae-B0E0-80095FB233EF}");
		
		/// <summary>
		/// Kept separate from the file commands above; nothing in the shown helpers executes it.
		/// </summary>
		internal static readonly Guid UPDATEDEVICECOMMANDGUID = new Guid("{361c88a2-559e-4893-9fc5-c2fc635dcbc4}");

	}
}
