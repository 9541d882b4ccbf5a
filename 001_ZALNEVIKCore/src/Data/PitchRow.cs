/*
 * Immutable value pairing an IPitchRows source with a row Id; two instances are equal when both
 * match.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace ZALNEVIK.Core.Data;

public readonly record struct PitchRow(IPitchRows Rows, long Id);
