using System;

namespace TordeZo.BuildingAcoustics.Core;

/// <summary>
/// Marks a property as display state that is not saved with the project.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class DontSaveAttribute : Attribute
{
}
