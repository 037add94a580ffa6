/*
 * Account kinds a Windows service can run under, plus a flags enum of service access rights.
 */
using System;

namespace Rebex.TlsProxy.Service.Windows
{
	public enum ServiceAccount
	{
		LocalSystem = 0,
		LocalService = 1,
		NetworkService = 2,
		User = 3,
	}

	[Flags]
	public enum ServiceAccessRights : uint
	{
		/// <summary>
		/// Pairs of names share a bit, such as Connect and QueryConfig both being 1, because
		/// manager rights and per-service rights reuse the same low bits.
		/// </summary>
		Connect = 1,
		QueryConfig = 1,
		CreateService = 2,
		ChangeConfig = 2,
		EnumerateService = 4,
		QueryStatus = 4,
		EnumerateDependents = 8,
		Start = 16,
		Stop = 32,
		PauseContinue = 64,
		Interrogate = 128,
		UserDefinedControl = 256,
		Delete = 0x10000,
		ReadControl = 0x20000,
		WriteDac = 0x40000,
		WriteOwner = 0x80000,
	}
}
