/*
 * Lists the five cutting stages, from Machine through Product.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CymeLio.Application;
using CymeLio.Core.Navigation;

namespace CymeLio.Presentation.Modules;

public enum CuttingStep
{
    Machine,
    Serial,
    Workers,
    Entry,
    Product
}
