/*
 * Lists the entry flow's steps in declared order, from Product to Review; their integer values
 * rise from zero in that order.
 */
using System.Net.Http;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Windows;
using CymeLio.Application;
using CymeLio.Core;
using CymeLio.Core.Models;
using CymeLio.Presentation;
using CymeLio.Presentation.Modules;
using CymeLio.Wpf.Controls;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.ViewModels;

public enum EntryStep { Product, Machine, Serial, Workers, ConfirmWorkers, Group, Members, Quantity, Review }
