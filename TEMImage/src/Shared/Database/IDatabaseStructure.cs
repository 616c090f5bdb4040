/*
 * Implementers supply their migrations and schema version as static abstract members, reached
 * through a generic type parameter.
 */
using TEMImage.Shared.Database.Migration;
using TEMImage.Shared.Database.Types;

namespace TEMImage.Shared.Database;

public interface IDatabaseStructure
{
    static abstract ICollection<IMigration> GetMigrations();
    static abstract DatabaseVersion GetVersion();
}
