/*
 * Keeps one in-memory config object in step with a JSON file, using a mapper to convert between
 * that object and a serializable DTO. FromFile builds the store and loads it straight away. Load
 * copies file data into the existing object instead of replacing it, so Data always returns the
 * same instance. Store writes the mapped DTO back to the file. Read or write errors are never
 * thrown; they set a flag that callers read with HasFailure and reset with ClearFailure.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelmemex.Blackberry.ConfigStore {
	public sealed class ConfigFileStore<T, DTO> : IConfigStore<T> {
		/// <summary>
		/// Properties that are null are left out of the written JSON.
		/// </summary>
		static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions {
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
		};

		private readonly string _configfilePath;
		private readonly T _configObject;
		private readonly IConfigMapper<T, DTO> _mapper;

		private bool _hasFailure;

		public static ConfigFileStore<T, DTO> FromFile(string configfilePath, T initialConfigObject, IConfigMapper<T, DTO> mapper) {
			var fileConfigStore = new ConfigFileStore<T, DTO>(configfilePath, initialConfigObject, mapper);
			fileConfigStore.Load();
			return fileConfigStore;
		}

		private ConfigFileStore(string configfilePath, T initialConfigObject, IConfigMapper<T, DTO> mapper) {
			_configfilePath = configfilePath;
			_configObject = initialConfigObject;
			_mapper = mapper;
		}

		public T Data => _configObject;

		public T Load() {
			// A missing file is not a failure: the initial object comes back unchanged.
			if (File.Exists(_configfilePath)) {
				try {
					var serializedData = File.ReadAllText(_configfilePath);
					var jsonData = JsonSerializer.Deserialize<DTO>(serializedData, _jsonOptions);
					// A file that deserializes to null leaves the object untouched.
					if (jsonData != null) {
						_mapper.FromStore(jsonData, _configObject);
					}
				}
				catch {
					// Any exception, from bad JSON to a mapper error, only sets the flag.
					_hasFailure = true;
				}
			}

			return _configObject;
		}

		public void Store() {
			try {
				// The parent directory is created only when the file doesn't exist yet.
				if (!File.Exists(_configfilePath)) {
					var directory = Path.GetDirectoryName(_configfilePath);
					if (!string.IsNullOrEmpty(directory)) {
						Directory.CreateDirectory(directory);
					}
				}
				var serializedData = JsonSerializer.Serialize(_mapper.ToStore(_configObject), _jsonOptions);
				File.WriteAllText(_configfilePath, serializedData);
			}
			catch {
				_hasFailure = true;
			}
		}

		public bool HasFailure => _hasFailure;
		public void ClearFailure() => _hasFailure = false;
	}
}
