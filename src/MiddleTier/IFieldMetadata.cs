/*
 * Describes one field: its name, CLR data type, and read-only and required flags.
 */
using System;
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    public interface IFieldMetadata
    {
        string Name { get; }
        bool ReadOnly { get; }
        Type DataType { get; }
        bool Required { get; }
    }
}
