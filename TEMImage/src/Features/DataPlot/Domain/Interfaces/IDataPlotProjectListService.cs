/*
 * Declares loading all project list items and subscribing a handler to list changes; subscribing
 * returns an IDisposable handle.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.Interfaces;

public interface IDataPlotProjectListService
{
    Task<IReadOnlyList<ProjectListItem>> GetAllProjectsAsync();
    IDisposable SubscribeToProjectListChanges(Action<IReadOnlyList<ProjectListItem>> handler);
}
