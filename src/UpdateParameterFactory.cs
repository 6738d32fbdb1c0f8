/*
 * Acts as a device parameter update factory that reports a match only while the EvbeRex system
 * instance reports InUpdateDevice; its add and merge hooks return true for every parameter, and
 * its start and end hooks do nothing.
 */
namespace Renvenia.IntegrationPlugIn
{
	using _3S.CoDeSys.DeviceObject;
	using _3S.CoDeSys.Core.Components;

	/// <summary>
	/// Description of UpdateParameterFactory.
	/// </summary>
	[TypeGuid("{A0656513-EF20-40b2-8F97-108A5E5633AC}")]
	public class UpdateParameterFactory : IUpdateDeviceParametersFactory
	{
		public UpdateParameterFactory()
		{
		}

		#region IUpdateDeviceParametersFactory Members

		public bool GetMatch(IDeviceObject deviceObject, IConnector connector)
		{
			EvbeRex integration = null;
			
			// The availability check comes first, so GetSystemInstance runs only when a system
			// instance under that type name exists.
			if (ComponentManager.Singleton.InstanceFactory.IsSystemInstanceAvailable(typeof(EvbeRex).FullName) == true)
			{
				integration = (EvbeRex)ComponentManager.Singleton.InstanceFactory.GetSystemInstance(typeof(EvbeRex).FullName);
			}

			// A missing EvbeRex instance counts as not updating.
			if (integration != null && integration.InUpdateDevice == true)
				return true;
			else
				return false;
		}

		public bool AddParameter(IParameterSet paramset, IParameter newparam)
		{
			return true;
		}

		public bool MergeParameter(IParameterSet paramset, IParameter oldparam, IParameter newparam)
		{
			return true;
		}

		public void StartUpdateParameters(IDeviceObject deviceObject, IConnector connector)
		{
		}

		public void EndUpdateParameters(IDeviceObject deviceObject, IConnector connector)
		{
		}

		#endregion
	}
}
