/*
 * Three internal enums for storage lifetime, status filtering and access mode, whose members
 * number from zero upward.
 */
namespace Autodesk.ADN.Toolkit.ViewData.DataContracts
{
    enum StorageLifetime
    {
        kTransient,
        kTemporary,
        kPersistent
    }

    enum StatusFilter
    {
        kDefault,
        kStatus,
        kAll
    }

    enum AccessMode
    {
        full,
        read
    }
}
