using System.Text.Json;
using CymeLio.Application.Features.WorkerReports;
using CymeLio.Core.Entities;

namespace CymeLio.Wpf.ViewModels;

public sealed record EntryProgress(int Number, string Label, bool Current);
