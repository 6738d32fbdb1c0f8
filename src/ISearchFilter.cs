/*
 * Declares a named filter that adds entries to a SearchSet from an object stub, a full object or
 * on its own, and removes one object's entries by project handle and GUID.
 */
#region Using directives

using System;

using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;

#endregion

namespace Renvenia.IntegrationPlugIn
{
	internal interface ISearchFilter
	{
		string PersistentName
		{
			get;
			set;
		}

		string DisplayName
		{
			get;
		}

		void Fill(IMetaObjectStub mos, SearchSet searchSet);
		void Fill(IMetaObject metaObject, SearchSet searchSet);
		void Fill(SearchSet searchSet);

		void Unfill(int nProjectHandle, Guid objectGuid, SearchSet searchSet);
	}
}
