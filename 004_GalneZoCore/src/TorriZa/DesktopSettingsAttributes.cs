/*
 * Property attributes giving each setting its ini section, default text and per-user scope, which
 * DesktopSettings reads by reflection.
 */
using System;

namespace TorriZa
{
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class SettingSectionAttribute(string section) : Attribute
	{
		public string Section { get; } = section;
	}

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class SettingDefaultAttribute(string value) : Attribute
	{
		public string Value { get; } = value;
	}

	/// <summary>
	/// Marker only: its presence routes the setting to the per-user ini file.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class UserScopedSettingAttribute : Attribute
	{
		public UserScopedSettingAttribute()
		{
		}
	}
}
