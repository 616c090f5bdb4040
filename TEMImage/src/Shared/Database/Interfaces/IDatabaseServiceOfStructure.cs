namespace TEMImage.Shared.Database.Interfaces;

/// <summary>A database service whose tables and migrations are those of the structure <typeparamref name="D"/>.</summary>
public interface IDatabaseService<D> : IDatabaseService
    where D : IDatabaseStructure
{
}
