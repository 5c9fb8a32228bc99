/*
 * Filestore security levels, parsed case-insensitively by name from job data.
 */
namespace Valbeto.Evolution.Azure.Filestorage
{
    public enum SecuredLevel
    {
		AllPublic = 0,
		PerFile = 1,
		PerUserPerFile = 2
	}
}
