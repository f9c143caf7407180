/*
 * Eight XML token kinds, with None as 0.
 */
using System;

namespace Irrelevant.Assets.Scripts.Data_Management
{
	public enum XMLTokenType
	{
		None,
		Declaration,
		EntityElement,
		StartElement,
		EndElement,
		Attribute,
		Text,
		Entity
	}
}
