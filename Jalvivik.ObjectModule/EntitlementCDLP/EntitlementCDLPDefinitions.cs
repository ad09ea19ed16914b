/*
 * A parallel set of entitlement enums in which each one starts at Unknow, so zero means unset.
 */
namespace Jalvivik.ObjectModule.EntitlementCDLP
{
	public enum BuildType
	{
		Unknow,
		Full,
		Trial
	}

	public enum TypeCode
	{
		Unknow,
		Full,
		Trial
	}

	public enum Name
	{
		Unknow,
		AntiVirus,
		Tuneup,
		Backup,
		ParentalControls
	}

	public enum ServerAction
	{
		Unknow,
		None,
		Renew,
		Activate,
		Buy
	}
}
