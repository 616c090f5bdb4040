using System;

namespace TEMImage.Features.Projects.Domain.Entities;

/// <summary>
/// Project domain entity with pure business logic and no external dependencies.
/// </summary>
public class Project
{
    /// <summary>
    /// Gets the project ID. May be null for new projects before persistence.
    /// </summary>
    public int? Id { get; private set; }
    
    /// <summary>
    /// Gets the project name.
    /// </summary>
    public string Name { get; private set; }
    
    /// <summary>
    /// Gets the project creation timestamp.
    /// </summary>
    public DateTime CreatedAt { get; private set; }
    
    /// <summary>
    /// Gets whether this project is selected.
    /// </summary>
    public bool IsChecked { get; private set; }
    
    /// <summary>
    /// Gets or sets the sort order for organizing projects.
    /// </summary>
    public int SortOrder { get; set; }
    
    /// <summary>
    /// Gets or sets the sample frequency in MHz used for inversions.
    /// </summary>
    public double? SampleFrequencyMHz { get; set; }

    /// <summary>
    /// Gets or sets the low moment stacking size.
    /// </summary>
    public int? LMStackSize { get; set; }

    /// <summary>
    /// Gets or sets the high moment stacking size.
    /// </summary>
    public int? HMStackSize { get; set; }

    /// <summary>
    /// Gets or sets the low moment on-time in microseconds.
    /// </summary>
    public int? LMOnTime { get; set; }

    /// <summary>
    /// Gets or sets the high moment on-time in microseconds.
    /// </summary>
    public int? HMOnTime { get; set; }

    /// <summary>
    /// Gets or sets the low moment period time in microseconds.
    /// </summary>
    public int? LMPeriodTime { get; set; }

    /// <summary>
    /// Gets or sets the high moment period time in microseconds.
    /// </summary>
    public int? HMPeriodTime { get; set; }

    /// <summary>
    /// Gets or sets the uniform error standard deviation used as a minimum data error floor.
    /// </summary>
    public double? UniformErrorStd { get; set; }

    /// <summary>
    /// Gets or sets the low moment transmitter target/set current in amps.
    /// </summary>
    public double? LowMomentTargetCurrent { get; set; }

    /// <summary>
    /// Gets or sets the high moment transmitter target/set current in amps.
    /// </summary>
    public double? HighMomentTargetCurrent { get; set; }

    /// <summary>
    /// Gets or sets the transmitter loop turn count used when Tx normalization is enabled.
    /// </summary>
    public double? TxNTurns { get; set; }

    /// <summary>
    /// Gets or sets the transmitter loop effective area used when Tx normalization is enabled.
    /// </summary>
    public double? TxArea { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="Project"/> class.
    /// </summary>
    /// <param name="id">The project ID. May be null for new projects.</param>
    /// <param name="name">The project name.</param>
    /// <param name="createdAt">The creation timestamp.</param>
    /// <param name="isChecked">Whether the project is selected.</param>
    public Project(int? id, string name, DateTime createdAt, bool isChecked)
    {
        // Id stays null until persistence assigns one through SetId.
        Id = id;
        Name = name;
        CreatedAt = createdAt;
        IsChecked = isChecked;
    }

    /// <summary>
    /// Sets the project ID. Used when creating new projects to assign the database-generated ID.
    /// </summary>
    /// <param name="id">The new project ID.</param>
    internal void SetId(int id)
    {
        // Only reachable inside this assembly, so callers outside cannot renumber a project.
        Id = id;
    }

    /// <summary>
    /// Creates a new instance with updated checked state while preserving all other properties.
    /// </summary>
    /// <param name="isChecked">The new checked state.</param>
    /// <returns>A new Project instance with updated checked state.</returns>
    public Project WithChecked(bool isChecked)
    {
        // Every settable property is copied by hand here, including SortOrder.
        // A new property must be added to this list as well or it is lost whenever
        // the checked state changes. Null instrument settings stay null, which tells the caller
        // that no project-level value was given.
        return new Project(Id, Name, CreatedAt, isChecked)
        {
            SortOrder = SortOrder,
            SampleFrequencyMHz = SampleFrequencyMHz,
            LMStackSize = LMStackSize,
            HMStackSize = HMStackSize,
            LMOnTime = LMOnTime,
            HMOnTime = HMOnTime,
            LMPeriodTime = LMPeriodTime,
            HMPeriodTime = HMPeriodTime,
            UniformErrorStd = UniformErrorStd,
            LowMomentTargetCurrent = LowMomentTargetCurrent,
            HighMomentTargetCurrent = HighMomentTargetCurrent,
            TxNTurns = TxNTurns,
            TxArea = TxArea
        };
    }
}
