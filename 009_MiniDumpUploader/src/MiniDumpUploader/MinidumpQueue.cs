/*
 * Keeps a list of minidump file paths waiting for upload and UTC timestamps of past uploads, and
 * stores both in a text file. Save writes a [D] section of timestamps followed by an [F] section
 * of paths. Load clears both lists, then reads the file back line by line, switching section at
 * each header line. The timestamps drive rate limiting: CountUploadsSinceDate counts recent ones
 * and CleanupUploads drops older ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MiniDumpUploader {
	public class MinidumpQueue {
		public MinidumpQueue()
		{
			m_minidumpFiles = new List<String>();
			m_uploadTimestamps = new List<DateTime>();
		}

		/// <summary>
		/// Returns false if the file is missing or cannot be read. The lists are cleared first, so
		/// the queue is then empty, or only partly filled if reading fails midway.
		/// </summary>
		public bool Load(String _path) {
			Clear();
			if (!File.Exists(_path)) {
				return false;
			}
			try {
				using (StreamReader file = File.OpenText(_path)) {					
					// Blank lines are dropped, and lines before any header are ignored because
					// sectionHeader starts empty.
					String[] lines = file.ReadToEnd().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
					String sectionHeader = String.Empty;
					String current;
					foreach (string l in lines) {
						current = l.Trim();
						switch (current) {
							case FILE_SECTION_HEADER_DATES:
								sectionHeader = FILE_SECTION_HEADER_DATES;
								continue;
							case FILE_SECTION_HEADER_FILES:
								sectionHeader = FILE_SECTION_HEADER_FILES;
								continue;
						}
						if (sectionHeader == FILE_SECTION_HEADER_DATES) {
							try {
								DateTime dttm = DateTime.ParseExact(current, FILE_DATETIME_FORMAT, FILE_DATETIME_FORMAT_PROVIDER);
								m_uploadTimestamps.Add(dttm);
							}
							catch {
								DebugHelper.Log("Failed to parse upload date from string: " + current);
								continue;
							}
						} else if(sectionHeader == FILE_SECTION_HEADER_FILES) {
							m_minidumpFiles.Add(current);
						}
					}
				}
			}
			catch (Exception e) {
				DebugHelper.Log("Could not read minidump queue file. Exception: " + e);
				return false;
			}
			return true;
		}

		public bool Save(String _queueFilename) {
			StringBuilder buf = new StringBuilder();
			buf.AppendLine(FILE_SECTION_HEADER_DATES);
			foreach(DateTime dt in m_uploadTimestamps) {
				buf.AppendLine(dt.ToString(FILE_DATETIME_FORMAT, FILE_DATETIME_FORMAT_PROVIDER));
			}
			buf.AppendLine(FILE_SECTION_HEADER_FILES);
			foreach (String f in m_minidumpFiles) {
				buf.AppendLine(f);
			}
			String text = buf.ToString();
			try {
				File.WriteAllText(_queueFilename, text);
			}
			catch (Exception e) {
				DebugHelper.Log("Could not open minidump queue file for writing. Exception: " + e);
				return false;
			}
			return true;
		}
		
		public void Add(String _minidumpFilePath) {
			m_minidumpFiles.Add(_minidumpFilePath);
		}

		public bool Remove(String _minidumpFilePath) {
			return m_minidumpFiles.Remove(_minidumpFilePath);
		}

		/// <summary>
		/// Returns the most recently added path, so files come out last-in first-out, or an empty
		/// string when none are queued. The path stays queued until Remove is called.
		/// </summary>
		public String GetNext() {
			if(m_minidumpFiles.Count > 0) {
				return m_minidumpFiles.Last();
			}
			return String.Empty;
		}

		public bool HasFiles() {
			return m_minidumpFiles.Count != 0;
		}

		/// <summary>
		/// Stores UTC time, so dates passed to the counting and cleanup methods are compared
		/// against UTC values.
		/// </summary>
		public DateTime LogUpload() {
			DateTime current = DateTime.UtcNow;
			m_uploadTimestamps.Add(current);
			return current;
		}

		/// <summary>
		/// Counts timestamps at or after _sinceDate. For example, uploads at 10:00 and 10:05 with
		/// _sinceDate 10:05 give 1.
		/// </summary>
		public int CountUploadsSinceDate(DateTime _sinceDate) {
			int count = 0;
			foreach(DateTime tmstmp in m_uploadTimestamps) {
				if(tmstmp.CompareTo(_sinceDate) >= 0) {
					++count;
				}
			}
			return count;
		}

		public void CleanupUploads(DateTime _sinceDate) {
			if (m_uploadTimestamps.Count == 0) {
				return;
			}
			// Iterates from the end so that removing an entry does not shift the indices still to
			// be visited.
			for (int i = m_uploadTimestamps.Count - 1; i >= 0; --i) {
				if(m_uploadTimestamps[i].CompareTo(_sinceDate) < 0) {
					m_uploadTimestamps.Remove(m_uploadTimestamps[i]);
				}
			}
		}

		private void Clear() {
			m_minidumpFiles.Clear();
			m_uploadTimestamps.Clear();
		}

		private static IFormatProvider FILE_DATETIME_FORMAT_PROVIDER = System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat;
		private const String FILE_SECTION_HEADER_DATES = "[D]"; //Upload timestamps used to calculate rate limit
		private const String FILE_SECTION_HEADER_FILES = "[F]"; //Minidump file paths
		private const String FILE_DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";
		private List<String> m_minidumpFiles;
		private List<DateTime> m_uploadTimestamps;
	}

}
