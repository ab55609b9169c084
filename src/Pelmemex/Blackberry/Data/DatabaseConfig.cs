using System.ComponentModel.DataAnnotations;
using System.IO;
using Pelmemex.Blackberry.ConfigStore;

namespace Pelmemex.Blackberry.Data
{
    /// Describe the configuration settings related to the cfsDb postgres database
    /// connection.
    public sealed class DatabaseConfig
    {
        private readonly string toolsPath;

        /// <summary>
        /// Connection string to connect to the cfsApp postgres db.
        /// </summary>
        public string DbConnectionString { get; set; } = string.Empty;
        public string ConnectionPassword { get; set; } = string.Empty;
        /// <summary>
        /// Fixed file name, so installing a different installer build means changing this value.
        /// </summary>
        private readonly string dbInstallerFilename = "postgresql-15.2-1-windows-x64.exe";
        /// <summary>
        /// toolsPath is fixed at construction; the installer path and directory both come from it.
        /// </summary>
        public DatabaseConfig(string toolsPath) {
            this.toolsPath = toolsPath;
        }

        public string DbInstallerPath
        {
            get
            {
                // Example: toolsPath "C:\Tools" gives
                // "C:\Tools\postgresql-15.2-1-windows-x64.exe".
                return Path.Combine(toolsPath, dbInstallerFilename);
            }
        }

        public string DbInstallerDirectory { get { return toolsPath; } }   
    }

    /// Helper class used by the Config store to read and write resource
    /// cfg to and from BackBerry.Config JSON fragment sections.
    public sealed class DbConfigMapper : IConfigMapper<DatabaseConfig, DbConfigDto>
    {
        /// <summary>
        /// A null DTO field leaves the current value in place, so a stored section without that key
        /// keeps the existing setting.
        /// </summary>
        void IConfigMapper<DatabaseConfig, DbConfigDto>.FromStore(DbConfigDto dto, DatabaseConfig cfg)
        {
            if (dto.ConnectionString != null)
            {
                cfg.DbConnectionString = dto.ConnectionString;
            }
            if (dto.Password != null)
            {
                cfg.ConnectionPassword = dto.Password;
            }

        }

        /// <summary>
        /// Copies the values as they are, including empty strings, so an empty password is written
        /// to the store.
        /// </summary>
        DbConfigDto IConfigMapper<DatabaseConfig, DbConfigDto>.ToStore(DatabaseConfig cfg)
        {
            return new DbConfigDto()
            {
                ConnectionString = cfg.DbConnectionString,
                Password = cfg.ConnectionPassword,
            };
        }
    }
    public sealed class DbConfigDto
    {
        public string? ConnectionString { get; set; }
        public string? Password { get; set; }
    }
}
