#region Using directives
using System;
using System.Windows.Forms;
using _3S.CoDeSys;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
#endregion

namespace Renvenia.IntegrationPlugIn
{
	/// <summary>
	/// Values start at 1, so a zero or default value is no member; members rely on implicit
	/// numbering, so inserting one shifts every later code.
	/// </summary>
	internal enum CoDeSysErrorIds
	{
		NO_ERROR = 1,
		ERROR_OPENPROJECT,
		ERROR_OPENARCHIVE,
		ERROR_INSTALLDEVDESC,
		ERROR_UPDATEDEVICE,
		ERROR_SAVEPROJECT,
		ERROR_INVALIDCOMMAND,
		ERROR_INVALIDPROJECTPATH,
		ERROR_INVALIDDEVDESCPATH,
		ERROR_INVALIDDESTFOLDERPATH,
		ERROR_FAILED,
		ERROR_PROJECTLOADED,
		ERROR_INVALIDCOMMAND_STRINGEMPTY,
		ERROR_INVALIDCOMMAND_LENGTH,
		ERROR_INVALIDCOMMAND_PROJECTANDARCHIVEEMPTYORNULL,
		ERROR_INVALIDCOMMAND_PROJECTANDARCHIVEGIVEN,
		ERROR_UPDATEDEVICENAMES,
        ERROR_UPDATEAPPNAME,
        ERROR_UPDATEPARAMETERDESCRIPTIONS
    }

	/// <summary>
	/// Contains the members and data to transfer data over
	/// window messages.
	/// </summary>
	internal struct CopyDataStruct
	{
		/// <summary>
		/// Data sent over WM_COPYDATA.
		/// </summary>
		public IntPtr dwData;

		/// <summary>
		/// Size of transferred data.
		/// </summary>
		public Int32 cbData;

		/// <summary>
		/// Pointer to the cbData bytes being sent; the field order and sizes (dwData pointer-sized, as
		/// the OS lays out COPYDATASTRUCT) set the layout the message receiver reads.
		/// </summary>
		public IntPtr data;
	}
}
