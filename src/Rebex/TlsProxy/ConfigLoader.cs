using System.IO;
using System.Text;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Util.Serialization;

namespace Rebex.TlsProxy
{
	public static class ConfigLoader
	{
		/// <summary>Returns a <see cref="TlsProxyConfiguration"/> loaded from the YAML configuration file.</summary>
		public static TlsProxyConfiguration Load(string filename = null, bool wantValidation = true)
		{
			// A missing file yields a default configuration instead of an error.
			filename ??= ProgramSettings.ConfigFilePath;
			if (!File.Exists(filename))
				return new TlsProxyConfiguration();

			try
			{
				return ParseInternal(File.ReadAllText(filename), wantValidation);
			}
			catch (FileNotFoundException)
			{
				return new TlsProxyConfiguration();
			}
		}


		/// <summary>
		/// Bytes are decoded as UTF-8 and always validated.
		/// </summary>
		public static TlsProxyConfiguration ParseBytes(byte[] contents)
		{
			using var ms = new MemoryStream(contents);
			using var sr = new StreamReader(ms, Encoding.UTF8);
			return ParseInternal(sr.ReadToEnd());
		}


		/// <summary>Parses a YAML configuration string.</summary>
		public static TlsProxyConfiguration ParseInternal(string str, bool wantValidation = true)
		{
			// "config.yaml" names the source in parse and validation messages; passing no
			// validator skips validation.
			return TlsProxyConfigurationSerialization.LoadFromYaml<TlsProxyConfiguration>(
				str,
				() => new TlsProxyConfigurationNodeOverride(),
				wantValidation ? new TlsProxyConfigurationValidator() : null,
				"config.yaml");
		}

		/// <summary>Converts the configuration to a YAML configuration string.</summary>
		public static string ToYamlString(TlsProxyConfiguration config)
		{
			return TlsProxyConfigurationSerialization.SaveToYaml<TlsProxyConfiguration>(config);
		}

		/// <summary>Saves the specified configuration as a YAML configuration file to the specified location.</summary>
		public static void Save(string filename, TlsProxyConfiguration config)
		{
			string yaml = ToYamlString(config);
			// Overwrites any existing file without a backup.
			File.WriteAllText(filename, yaml);
		}
	}
}
