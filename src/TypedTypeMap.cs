/*
 * Collects index names for an entity type through a fluent builder; each WithIndex call appends
 * its name to Indexes and returns the same map, so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using DraleRel.shared.Models.Storage;

namespace DraleRel
{
	internal class TypedTypeMap<T> : TypeMap
	{
		public TypedTypeMap<T> Automap<K>(Expression<Func<T, K>> keyBuilder)
		{
			return this;
		}

        public List<string> Indexes { get; } = new List<string>();

        public TypedTypeMap<T> WithIndex<I1>(string name, Expression<Func<T, I1>> keyBuilder1)
		{
            Indexes.Add(name);
			return this;
		}

		public TypedTypeMap<T> WithIndex<I1, I2>(string name, Expression<Func<T, I1>> keyBuilder1, Expression<Func<T, I2>> keyBuilder2)
		{
            Indexes.Add(name);
            return this;
		}
	}
}
