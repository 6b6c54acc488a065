/*
 * Declares an attribute for assemblies or classes that carries one public string field, cl.
 */
using System;

namespace DrareRen.Skater
{
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class )]
	public class Skater_NET_Obfuscator_618201395313 : Attribute {
		public string cl;
	}
}
