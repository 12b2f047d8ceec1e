/*
 * Pairs a group name with the list of manifest options shown under it.
 */
using System.Collections.Generic;
using Keysight.SmartInstaller.Models.Manifest;

namespace Keysight.SmartInstaller.Models;

public class GroupedOptions
{
    public string GroupName { set; get; }
    public List<Option> Options { set; get; }
}
