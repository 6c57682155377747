/*
 * Read-only plugin description on top of name, description and string id equality: free flag,
 * version, color, prerequisites, short description, info path and group.
 */
using LorsaRa.Common;
using LorsaRa.Common.Colors;
using System;
using System.Collections.Generic;

namespace BuildingDesign.Plugin
{
    public interface IPluginDescription : INameDescription, IId<string>, IEquatable<IId<string>>
    {
        bool IsFree { get; }
        Version Version { get; }
        IColor Color { get; }
        IEnumerable<string> Prerequisities { get; }
        string ShortDescription { get; }
        string InfoPath { get; }
        string Group { get; }
    }
}
