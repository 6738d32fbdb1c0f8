namespace Renvenia.IntegrationPlugIn
{
	using _3S.CoDeSys.Core;
	using _3S.CoDeSys.Core.Components;
	
	/// <summary>
	/// Description of OEMCustomizationProvider.
	/// </summary>
	[TypeGuid("{72AE44A4-B6E5-4cf8-9BF5-6E54AA55BDDC}")]
	public class OEMCustomizationProvider : IOEMCustomizationProvider
	{
		#region IOEMCustomizationProvider Members

		/// <summary>
		/// Determines whether this member contains a value for the specified section.
		/// </summary>
		/// <param name="stSection">The section.</param>
		/// <param name="stKey">The key.</param>
		/// <returns>
		/// 	<c>true</c> if a specific setting is present; otherwise, <c>false</c>.
		/// </returns>
		public bool HasValue(string stSection, string stKey)
		{
			// Only this one setting is ever reported as present; every other section and key falls
			// through to false.
			if (stSection == "Frame" && stKey == "CheckUnsavedChangesOnClose")
			{
				// EvbeRex may not be registered as a system instance, so availability is checked
				// before fetching it to avoid a failed lookup.
				EvbeRex integration = null;
				
				if (ComponentManager.Singleton.InstanceFactory.IsSystemInstanceAvailable(typeof(EvbeRex).FullName) == true)
				{
					integration = (EvbeRex)ComponentManager.Singleton.InstanceFactory.GetSystemInstance(typeof(EvbeRex).FullName);
				}
				
				// The unsaved-changes check applies only while an integration project name is set;
				// null and empty both count as no project.
				return (integration != null && integration.ProjectName != null && integration.ProjectName != string.Empty );
			}
			
			return false;
		}

		/// <summary>
		/// Gets the value of the specified section.
		/// </summary>
		/// <param name="stSection">The section.</param>
		/// <param name="stKey">The key.</param>
		/// <returns>
		/// value of the setting
		/// </returns>
		public object GetValue(string stSection, string stKey)
		{
			// This answers only after HasValue returned true; it does not repeat the project-name
			// check itself.
			if (stSection == "Frame" && stKey == "CheckUnsavedChangesOnClose")
			{
				return true;
			}
			
			// Null means the plug-in supplies no value for any other setting.
			return null;
		}

		#endregion
	}
}
