/*
 * A repeatable assembly-level attribute whose constructor takes a namespace name and stores
 * nothing.
 */
using System;

namespace vc.cppcli.attributes.e {

	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	internal class CppInlineNamespaceAttribute : Attribute {
		public CppInlineNamespaceAttribute(string namespaceName) {
		}
	}
}
