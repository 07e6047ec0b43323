/*
 * Chooses whether an import takes every feature or only the selected ones.
 */
using System.Security.Cryptography;

namespace Seldanix.GISquirrel
{
    public enum ImportMethodEnum
    {
        AllFeatures = 0,
        SelectedFeatures = 1
    }
}
