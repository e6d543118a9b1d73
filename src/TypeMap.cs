/*
 * Declares TypeMap, an internal contract exposing a get-only list of string Indexes.
 */
using System.Collections.Generic;

namespace DraleRel
{
    internal interface TypeMap {
        List<string> Indexes { get; }
    }
}
