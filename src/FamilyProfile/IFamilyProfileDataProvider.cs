namespace Autodesk.SteelConnectionsDB.FamilyProfile
{
	/// <summary>Gives the family-profile side the data of one engine object.</summary>
	internal interface IFamilyProfileDataProvider
	{
		ObjectData GetObjectData();
	}

	/// <summary>The data of one engine object, as the family-profile side reads it.</summary>
	internal abstract class ObjectData
	{
	}
}
