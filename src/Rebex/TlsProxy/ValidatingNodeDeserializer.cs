/*
 * Wraps another YamlDotNet node deserializer so that each object it produces is checked against
 * its data-annotation attributes before being returned.
 */
using System;
using System.ComponentModel.DataAnnotations;
using YamlDotNet.Serialization;
using YamlDotNet.Core;

namespace Rebex.TlsProxy
{
	public class ValidatingNodeDeserializer : INodeDeserializer
	{
		private readonly INodeDeserializer inner;

		public ValidatingNodeDeserializer(INodeDeserializer innerDeserializer)
		{
			inner = innerDeserializer;
		}

		public bool Deserialize(IParser reader, Type expectedType, Func<IParser, Type, object> nestedObjectDeserializer, out object value)
		{
			if (inner.Deserialize(reader, expectedType, nestedObjectDeserializer, out value))
			{
				var outerValidationContext = new ValidationContext(value, null, null);
				// Passing true checks every property rule, not only required members; a failing
				// rule throws ValidationException out of the deserialization call.
				Validator.ValidateObject(value, outerValidationContext, true);
				return true;
			}

			return false;
		}
	}
}
