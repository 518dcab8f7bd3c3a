/*
 * An attribute that carries one string, returned both by StringValue and by ToString.
 */
using System;

namespace Belveza.Development;

public class StringAttribute : Attribute
{
	private string m_stringValue;

	public StringAttribute(string stringValue)
    {
		m_stringValue = stringValue;
	}

	public string StringValue
	{
		get { return m_stringValue; }
	}

	public override string ToString()
	{
		return m_stringValue;
	}
}
