/*
 * Reads, writes and deletes files on an FTP server, an SFTP server or the local disk, choosing the
 * transport on every call from the provider entry of the connection string. Each public method
 * switches on the provider and passes the work to a private helper for that transport. Each helper
 * opens and disposes its own connection, so no connection lasts beyond one call. A target path is
 * built from the configured path, then the caller's inner path, then the file name, and
 * backslashes become slashes for the remote servers. Settings are parsed again from the string on
 * each property read, so a bad entry only shows up when an operation needs it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using FluentFTP;
using System.Threading.Tasks;

using Renci.SshNet;
using Renci.SshNet.Common;

namespace com.galnotia.sw.core.io
{
	/// <summary>
	/// Picks FTP, SFTP or local disk per call from a semicolon-separated "key=value" connection
	/// string, e.g. "provider=sftp;host=h;port=22;username=u;password=p;path=/data;
	/// fingerprint=SHA256:..." (SFTP trusts only the server whose host key has that fingerprint).
	/// </summary>
	public class DataProvider
	{
		private String ConnectionString;

		/// <summary>
		/// Rejects only a blank string; a missing or malformed provider, port or path is found
		/// later, when an operation reads that property.
		/// </summary>
		public DataProvider(String ConnectionString)
		{
			if (String.IsNullOrWhiteSpace(ConnectionString))
			{
				throw new ArgumentException("Connection String cannot be null, empty or white space.");
			}

			this.ConnectionString = ConnectionString;
		}

		/// <summary>
		/// Evaluated on every read, so each public call parses the provider again and throws
		/// ArgumentException there if it is absent or unknown.
		/// </summary>
		private ProviderEnum Provider
		{
			get => ExtractProvider();
		}

		private String Host
		{
			get => ExtractValueForKey("host");
		}

		/// <summary>
		/// Kept as text and given to Int32.Parse at each connect; a missing port comes back as
		/// null, and Int32.Parse then throws ArgumentNullException.
		/// </summary>
		private String Port
		{
			get => ExtractValueForKey("port");
		}

		private String Username
		{
			get => ExtractValueForKey("username");
		}

		private String Password
		{
			get => ExtractValueForKey("password");
		}

		/// <summary>
		/// This is the root that every helper puts in front of its path. It must be present,
		/// because Path.Combine throws on a null argument. A rooted inner path such as "/other"
		/// makes Path.Combine drop this root.
		/// </summary>
		private String Path
		{
			get => ExtractValueForKey("path");
		}

		/// <summary>
		/// The SFTP server's host key fingerprint as "ssh-keygen -lf" prints it, e.g.
		/// "SHA256:ohD8VZEXGWo6Ez8GSEJQ9WpafgLFsOfLOtGGQCQo6Og".
		/// </summary>
		private String Fingerprint
		{
			get => ExtractValueForKey("fingerprint");
		}

		/// <summary>
		/// Each entry is relative to the configured path. The result is true once the loop
		/// finishes. A deletion that throws stops the loop, and files deleted before it stay
		/// deleted.
		/// </summary>
		public async Task<Boolean> DeleteAsync(params String[] FullPaths)
		{
			switch (Provider)
			{
				case ProviderEnum.Ftp:
					return await DeleteFromFtpAsync(FullPaths);

				case ProviderEnum.Sftp:
					return await Task.Run(() => DeleteFromSftp(FullPaths));

				case ProviderEnum.Local:
					return await Task.Run(() => DeleteFromLocal(FullPaths));

				default:
					return false;
			}
		}

		/// <summary>
		/// InnerPath and FileName are joined here, then the helper joins the result under the
		/// configured path. For example, "in" and "a.txt" under "/data" give "/data/in/a.txt".
		/// </summary>
		public async Task<Boolean> DeleteAsync(String FileName, String InnerPath = "")
		{
			switch (Provider)
			{
				case ProviderEnum.Ftp:
					return await DeleteFromFtpAsync(System.IO.Path.Combine(InnerPath, FileName).Replace("\\", "/"));

				case ProviderEnum.Sftp:
					return await Task.Run(() => DeleteFromSftp(System.IO.Path.Combine(InnerPath, FileName).Replace("\\", "/")));

				case ProviderEnum.Local:
					return await Task.Run(() => DeleteFromLocal(System.IO.Path.Combine(InnerPath, FileName).Replace("\\", "/")));

				default:
					return false;
			}
		}

		/// <summary>
		/// Byte[] does not convert to Object[], so the array reaches the helper as the single
		/// element of Args. A null FileData therefore arrives as { null } and throws
		/// NullReferenceException at the GetType check.
		/// </summary>
		public async Task<Boolean> SaveAsync(String FileName, Byte[] FileData, String InnerPath = "")
		{
			switch (Provider)
			{
				case ProviderEnum.Ftp:
					return await SaveToFtpAsync(FileName, InnerPath, FileData);

				case ProviderEnum.Sftp:
					return await Task.Run(() => SaveToSftp(FileName, InnerPath, FileData));

				case ProviderEnum.Local:
					return await SaveToLocalAsync(FileName, InnerPath, FileData);

				default:
					return false;
			}
		}

		/// <summary>
		/// Only the FTP helper rewinds the stream to position 0 before copying; the SFTP and local
		/// helpers do not seek it.
		/// </summary>
		public async Task<Boolean> SaveAsync(String FileName, Stream FileData, String InnerPath = "")
		{
			switch (Provider)
			{
				case ProviderEnum.Ftp:
					return await SaveToFtpAsync(FileName, InnerPath, FileData);

				case ProviderEnum.Sftp:
					return await Task.Run(() => SaveToSftp(FileName, InnerPath, FileData));

				case ProviderEnum.Local:
					return await SaveToLocalAsync(FileName, InnerPath, FileData);

				default:
					return false;
			}
		}

		/// <summary>
		/// A missing file gives an empty array, so it cannot be told apart from an empty file.
		/// Unlike Save and Delete, an unhandled provider such as Morpheus throws here instead of
		/// returning false.
		/// </summary>
		public async Task<Byte[]> GetBytesAsync(String FileName, String InnerPath = "")
		{
			switch (Provider)
			{
				case ProviderEnum.Ftp:
					return await GetBytesFromFtpAsync(FileName, InnerPath);
				case ProviderEnum.Sftp:
					return await GetBytesFromSftpAsync(FileName, InnerPath);
				case ProviderEnum.Local:
					return await GetBytesFromLocalAsync(FileName, InnerPath);
				default:
					throw new NotImplementedException("Specified provider not implemented.");
			}
		}

		/// <summary>
		/// Returns a MemoryStream owned by the caller and rewound to 0; a missing file yields an
		/// empty stream.
		/// </summary>
		public async Task<Stream> GetStreamAsync(String FileName, String InnerPath = "")
		{
			switch (Provider)
			{
				case ProviderEnum.Ftp:
					return await GetStreamFromFtpAsync(FileName, InnerPath);
				case ProviderEnum.Sftp:
					return await GetStreamFromSftpAsync(FileName, InnerPath);
				case ProviderEnum.Local:
					return await GetStreamFromLocalAsync(FileName, InnerPath);
				default:
					throw new NotImplementedException("Specified provider not implemented.");
			}
		}

		/// <summary>
		/// There is no await inside, so the connect, the deletions and the disconnect all run on
		/// the caller's thread before the task completes.
		/// </summary>
		private async Task<Boolean> DeleteFromFtpAsync(params String[] FullPaths)
		{
			using (FtpClient FtpClient = new FtpClient())
			{
				FtpClient.Host = Host;
				FtpClient.Port = Int32.Parse(Port);
				FtpClient.Credentials = new NetworkCredential(Username, Password);

				FtpClient.Connect();

				foreach (String FullPath in FullPaths)
				{
					// On Windows, "/data" combined with "in/a.txt" gives "/data\in/a.txt", and the
					// Replace turns it into "/data/in/a.txt".
					FtpClient.DeleteFile(System.IO.Path.Combine(this.Path, FullPath).Replace("\\", "/"));
				}

				FtpClient.Disconnect();
			}

			return true;
		}

		private Boolean DeleteFromSftp(params String[] FullPaths)
		{
			{
				using (SftpClient SftpClient = new SftpClient(Host, Int32.Parse(Port), Username, Password))
				{
					// The handler has to be attached before Connect, because the host key is
					// checked during the handshake; if the fingerprint does not match, the
					// connection is refused.
					SftpClient.HostKeyReceived += CheckHostKey;
					SftpClient.Connect();

					foreach (String FullPath in FullPaths)
					{
						SftpClient.Delete(System.IO.Path.Combine(this.Path, FullPath).Replace("\\", "/"));
					}

					SftpClient.Disconnect();
				}

				return true;
			}
		}

		private Boolean DeleteFromLocal(params String[] FullPaths)
		{
			foreach (String FullPath in FullPaths)
			{
				// Keeps backslashes. File.Delete does not throw for a file that is already gone,
				// as long as its folder exists.
				File.Delete(System.IO.Path.Combine(this.Path, FullPath));
			}

			return true;
		}

		/// <summary>
		/// The Path parameter hides the Path property, which is why the code uses this.Path for the
		/// root and System.IO.Path for the helper class. Args must hold exactly one Stream or one
		/// Byte[].
		/// </summary>
		private async Task<Boolean> SaveToFtpAsync(String FileName, String Path = "", params Object[] Args)
		{
			String FtpPath = System.IO.Path.Combine(this.Path, Path, FileName).Replace("\\", "/");

			using (FtpClient FtpClient = new FtpClient())
			{
				FtpClient.Host = Host;
				FtpClient.Port = Int32.Parse(Port);
				FtpClient.Credentials = new NetworkCredential(Username, Password);

				FtpClient.Connect();

				if (!FtpClient.DirectoryExists(System.IO.Path.Combine(this.Path, Path).Replace("\\", "/")))
					FtpClient.CreateDirectory(System.IO.Path.Combine(this.Path, Path).Replace("\\", "/"), true);

				if (Args.Length == 1)
				{
					// Stream is abstract, so any real stream instance is a subclass and passes
					// this test; a Byte[] fails it and is matched by the branch below.
					if (Args[0].GetType().IsSubclassOf(typeof(Stream)))
					{
						Stream DataStream = Args[0] as Stream;

						using (Stream WriteStream = FtpClient.OpenWrite(FtpPath))
						{
							// Rewinds the source so that a stream left at its end is still sent in
							// full; a stream that cannot seek throws NotSupportedException here.
							DataStream.Seek(0, SeekOrigin.Begin);

							await DataStream.CopyToAsync(WriteStream);
							await WriteStream.FlushAsync();
						}
					}
					else if (Args[0].GetType() == typeof(Byte[]))
					{
						Byte[] dataBytes = Args[0] as Byte[];
						using (Stream WriteStream = FtpClient.OpenWrite(FtpPath))
						{
							await WriteStream.WriteAsync(dataBytes, 0, dataBytes.Length);
						}
					}
					else
						throw new ArgumentException("Invalid data type passed to ftp provider. Only Stream and Byte[] is allowed.");
				}
				else
					throw new ArgumentException(String.Format("Invalid amount of arguments passed. Allowed: 1, Passed: {0}", Args.Length));
			}

			return true;
		}

		private Boolean SaveToSftp(String FileName, String Path = "", params Object[] Args)
		{
			{
				String SftpPath = System.IO.Path.Combine(this.Path, Path, FileName).Replace("\\", "/");

				using (SftpClient SftpClient = new SftpClient(Host, Int32.Parse(Port), Username, Password))
				{
					SftpClient.HostKeyReceived += CheckHostKey;
					SftpClient.Connect();

					// Missing folders are created over a separate SSH session, because mkdir -p
					// makes every missing parent in one command. This needs shell access with the
					// same credentials, and that session checks the host key too.
					if (!SftpClient.Exists(System.IO.Path.Combine(this.Path, Path).Replace("\\", "/")))
					{
						using (SshClient SshClient = new SshClient(Host, Int32.Parse(Port), Username, Password))
						{
							SshClient.HostKeyReceived += CheckHostKey;
							SshClient.Connect();
							// Each single quote becomes '\'' so the path stays one shell word. For
							// example, /data/o'x runs as mkdir -p '/data/o'\''x'.
							SshClient.RunCommand(String.Format("mkdir -p '{0}'", System.IO.Path.Combine(this.Path, Path).Replace("\\", "/").Replace("'", "'\\''")));
							SshClient.Disconnect();
						}
					}

					if (Args.Length == 1)
					{
						if (Args[0].GetType().IsSubclassOf(typeof(Stream)))
						{
							Stream DataStream = Args[0] as Stream;

							SftpClient.UploadFile(DataStream, SftpPath, true);
						}
						else if (Args[0].GetType() == typeof(Byte[]))
						{
							Byte[] dataBytes = Args[0] as Byte[];

							MemoryStream ms = new MemoryStream(dataBytes);
							SftpClient.UploadFile(ms, SftpPath, true);
							ms.Dispose();
						}
						else
							throw new ArgumentException("Invalid data type passed to Sftp provider. Only Stream and Byte[] is allowed.");
					}
					else
						throw new ArgumentException(String.Format("Invalid amount of arguments passed. Allowed: 1, Passed: {0}", Args.Length));
				}

				return true;
			}
		}

		/// <summary>
		/// System.IO.Directory must be written out in full below, because this namespace has its
		/// own Directory class and the bare name would resolve to that class.
		/// </summary>
		private async Task<Boolean> SaveToLocalAsync(String FileName, String Path = "", params Object[] Args)
		{
			String LocalPath = System.IO.Path.Combine(this.Path, Path, FileName);

			if (!System.IO.Directory.Exists(System.IO.Path.Combine(this.Path, Path)))
				System.IO.Directory.CreateDirectory(System.IO.Path.Combine(this.Path, Path));

			// FileMode.Create truncates an existing file, and it does so before Args is checked,
			// so an invalid payload throws after the file has been created or emptied.
			using (FileStream FileStream = new FileStream(LocalPath, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				if (Args.Length == 1)
				{
					if (Args[0].GetType().IsSubclassOf(typeof(Stream)))
					{
						Stream DataStream = Args[0] as Stream;

						await DataStream.CopyToAsync(FileStream);
						await FileStream.FlushAsync();
						FileStream.Close();
					}
					else if (Args[0].GetType() == typeof(Byte[]))
					{
						Byte[] dataBytes = Args[0] as Byte[];

						await FileStream.WriteAsync(dataBytes, 0, dataBytes.Length);
						FileStream.Close();
					}
					else
						throw new ArgumentException("Invalid data type passed to local provider. Only Stream and Byte[] is allowed.");
				}
				else
					throw new ArgumentException(String.Format("Invalid amount of arguments passed. Allowed: 1, Passed: {0}", Args.Length));
			}

			return true;
		}

		private async Task<Byte[]> GetBytesFromFtpAsync(String FileName, String Path = "")
		{
			String FtpPath = System.IO.Path.Combine(this.Path, Path, FileName).Replace("\\", "/");

			using (FtpClient FtpClient = new FtpClient())
			{
				FtpClient.Host = Host;
				FtpClient.Port = Int32.Parse(Port);
				FtpClient.Credentials = new NetworkCredential(Username, Password);

				FtpClient.Connect();

				if (!FtpClient.FileExists(FtpPath))
					return new Byte[] { };

				using (Stream ReadStream = FtpClient.OpenRead(FtpPath))
				{
					// The buffer is sized from the reported length and filled by repeated reads.
					// For example, a length of 10 read as 4 then 6 moves Offset from 0 to 4 to 10
					// and the loop ends. If the stream ends early, the remaining bytes stay zero.
					Byte[] Buffer = new Byte[ReadStream.Length];
					Int32 Offset = 0;
					while (Offset < Buffer.Length)
					{
						Int32 Read = await ReadStream.ReadAsync(Buffer, Offset, Buffer.Length - Offset);
						if (Read == 0) break;
						Offset += Read;
					}
					ReadStream.Close();

					return Buffer;
				}
			}
		}

		private async Task<Stream> GetStreamFromFtpAsync(String FileName, String Path = "")
		{
			String FtpPath = System.IO.Path.Combine(this.Path, Path, FileName).Replace("\\", "/");
			MemoryStream ReturnStream = new MemoryStream();

			using (FtpClient FtpClient = new FtpClient())
			{
				FtpClient.Host = Host;
				FtpClient.Port = Int32.Parse(Port);
				FtpClient.Credentials = new NetworkCredential(Username, Password);

				FtpClient.Connect();

				if (!FtpClient.FileExists(FtpPath))
					return ReturnStream;

				using (Stream ReadStream = FtpClient.OpenRead(FtpPath))
				{
					await ReadStream.CopyToAsync(ReturnStream);
					ReturnStream.Seek(0, SeekOrigin.Begin);
					ReadStream.Close();

					return ReturnStream;
				}
			}
		}

		private async Task<Byte[]> GetBytesFromSftpAsync(String FileName, String Path = "")
		{
			return await Task.Run(() =>
			{
				String SftpPath = System.IO.Path.Combine(this.Path, Path, FileName).Replace("\\", "/");
				MemoryStream ReturnStream = new MemoryStream();

				using (SftpClient SftpClient = new SftpClient(Host, Int32.Parse(Port), Username, Password))
				{
					SftpClient.HostKeyReceived += CheckHostKey;
					SftpClient.Connect();

					// A missing file returns an empty array. Disconnect is skipped on that path,
					// but the using block still disposes the client.
					if (!SftpClient.Exists(SftpPath))
						return ReturnStream.ToArray();

					SftpClient.DownloadFile(SftpPath, ReturnStream);
					SftpClient.Disconnect();

					return ReturnStream.ToArray();
				}
			});
		}

		private async Task<Stream> GetStreamFromSftpAsync(String FileName, String Path = "")
		{
			return await Task.Run(() =>
			{
				String SftpPath = System.IO.Path.Combine(this.Path, Path, FileName).Replace("\\", "/");
				MemoryStream ReturnStream = new MemoryStream();

				using (SftpClient SftpClient = new SftpClient(Host, Int32.Parse(Port), Username, Password))
				{
					SftpClient.HostKeyReceived += CheckHostKey;
					SftpClient.Connect();

					if (!SftpClient.Exists(SftpPath))
						return ReturnStream;

					SftpClient.DownloadFile(SftpPath, ReturnStream);

					// Rewound because DownloadFile leaves the position at the end of the written
					// data.
					ReturnStream.Seek(0, SeekOrigin.Begin);

					SftpClient.Disconnect();

					return ReturnStream;
				}
			});
		}

		private async Task<Byte[]> GetBytesFromLocalAsync(String FileName, String Path = "")
		{
			String LocalPath = System.IO.Path.Combine(this.Path, Path, FileName);

			if (!new FileInfo(LocalPath).Exists)
				return new Byte[] { };

			using (FileStream FileStream = new FileStream(LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				Byte[] Buffer = new Byte[FileStream.Length];
				await FileStream.ReadAsync(Buffer, 0, Buffer.Length);
				FileStream.Close();

				return Buffer;
			}
		}

		private async Task<Stream> GetStreamFromLocalAsync(String FileName, String Path = "")
		{
			String LocalPath = System.IO.Path.Combine(this.Path, Path, FileName);
			MemoryStream ReturnStream = new MemoryStream();

			if (!new FileInfo(LocalPath).Exists)
				return ReturnStream;

			using (FileStream FileStream = new FileStream(LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				await FileStream.CopyToAsync(ReturnStream);
				ReturnStream.Seek(0, SeekOrigin.Begin);
				FileStream.Close();

				return ReturnStream;
			}
		}

		/// <summary>
		/// Lower-cases and then title-cases the value, so "SFTP" becomes "sftp" and then "Sftp",
		/// which matches ProviderEnum.Sftp. Enum.TryParse also accepts a number, so "0" selects
		/// Ftp.
		/// </summary>
		private ProviderEnum ExtractProvider()
		{
			String RawProvider_ = ExtractValueForKey("provider");
			if (String.IsNullOrWhiteSpace(RawProvider_)) throw new ArgumentException("No provider specified.");
			RawProvider_ = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(RawProvider_.ToLowerInvariant());
			if (Enum.TryParse(RawProvider_, out ProviderEnum ProcessedProvider_)) return ProcessedProvider_;
			else throw new ArgumentException($"Invalid provider specified. Passed: {RawProvider_}");
		}

		/// <summary>
		/// Returns null when the key is absent; otherwise returns the untrimmed text after '=', so
		/// "port= 22" gives " 22". A matching entry whose value contains '=', or which has no '=',
		/// throws.
		/// </summary>
		private String ExtractValueForKey(String Key)
		{
			string[] SplitConnectionString_ = ConnectionString.Split(';');
			// The key is the text before '=', matched whole, case-insensitive and with surrounding
			// spaces ignored, so "port" does not match "portal=...". A key given twice makes
			// SingleOrDefault below throw.
			if (!SplitConnectionString_.Any(x => x.Split('=')[0].Trim().Equals(Key, StringComparison.OrdinalIgnoreCase))) return null;
			else
			{
				String RawValue_ = SplitConnectionString_.SingleOrDefault(x => x.Split('=')[0].Trim().Equals(Key, StringComparison.OrdinalIgnoreCase));
				string[] KeyAndValue_ = RawValue_.Split('=');
				if (KeyAndValue_.Length != 2) throw new ArgumentException($"Invalid {Key} formatting. Passed: {RawValue_}");
				return KeyAndValue_[1];
			}
		}

		/// <summary>
		/// Trusts the SSH server only when its host key has the configured fingerprint; without
		/// one, every server is refused.
		/// </summary>
		private void CheckHostKey(Object Sender, HostKeyEventArgs HostKey)
		{
			// The "SHA256:" prefix puts the library's value in the configured form. + binds
			// tighter than ==, so the concatenation happens before the comparison.
			HostKey.CanTrust = "SHA256:" + HostKey.FingerPrintSHA256 == Fingerprint;
		}

		/// <summary>
		/// The provider value must title-case to one of these names. Morpheus parses but has no
		/// case in any switch, so Save and Delete return false and the Get methods throw
		/// NotImplementedException.
		/// </summary>
		private enum ProviderEnum
		{
			Ftp,
			Sftp,
			Local,
			Morpheus
		}
	}
}
