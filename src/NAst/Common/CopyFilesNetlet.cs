/*
 * Copies the files matching a pattern from a source folder into a destination folder on Connect
 * and removes them again on Disconnect. Initialize reads the folders and the pattern and expands
 * variables in both paths. Connect creates the destination if needed and records each copied
 * target path. Disconnect deletes the whole destination folder when Connect created it, and
 * otherwise deletes only the recorded files. SaveState and LoadState persist the folders, the
 * creation flag and the recorded paths as XML, so a later instance can undo the copy.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Diagnostics;

namespace NAst.Common
{
    [Netlet("CopyFiles")]
    public class CopyFilesNetlet : INetlet
    {
        public List<string> _copiedFiles = new List<string>();
        public string _sourceFolder;
        public string _destFolder;
        public string _searchPattern;
        public bool _wasFolderCreationNeeded;

        public void Initialize(string configurationName, XmlElement config)
        {
            // Get folder names
            _sourceFolder = config.GetAttribute("sourceFolder");
            _destFolder = config.GetAttribute("destinationFolder");
            _searchPattern = config.GetAttribute("searchPattern");
            // An absent or empty searchPattern attribute falls back to "*.*", which matches every
            // file in the source folder.
            if (String.IsNullOrEmpty(_searchPattern))
            {
                _searchPattern = "*.*";
            }

            // Translate variables
            _destFolder = ExpandVariables(_destFolder);
            _sourceFolder = ExpandVariables(_sourceFolder);

        }

        /// <summary>
        /// Expands ordinary environment variables first, then replaces the tokens below with
        /// special folder paths. For example, "%DESKTOP%\Tools" becomes the current user's desktop
        /// path followed by "\Tools". The token replacements are case-sensitive, so "%desktop%" is
        /// changed only if an environment variable of that name exists.
        /// </summary>
        private static string ExpandVariables(string name)
        {
            // Expand variables
            string expandedName = Environment.ExpandEnvironmentVariables(name);
            // add our own environment special folder values
            // Desktop folder
            expandedName = expandedName.Replace("%DESKTOP%", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            //Programs menu
            expandedName = expandedName.Replace("%PROGRAMSMENU%", Environment.GetFolderPath(Environment.SpecialFolder.Programs));
            //Pictures folder
            expandedName = expandedName.Replace("%PICTURES%", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            //Send to (short cuts)
            expandedName = expandedName.Replace("%SENDTO%", Environment.GetFolderPath(Environment.SpecialFolder.SendTo));
            //Templates
            expandedName = expandedName.Replace("%TEMPLATES%", Environment.GetFolderPath(Environment.SpecialFolder.Templates));
            //Right to stuff that starts up with the machine
            expandedName = expandedName.Replace("%STARTUP%", Environment.GetFolderPath(Environment.SpecialFolder.Startup));
            return expandedName;
        }

        #region INetlet Members

        public void Connect()
        {
            // Starts from an empty list so that files from an earlier Connect are not deleted
            // twice, and forgets a folder that an earlier Connect created.
            _copiedFiles.Clear();
            _wasFolderCreationNeeded = false;

            try
            {
                // Create folder if it does not exist
                if (!System.IO.Directory.Exists(_destFolder))
                {
                    // The flag is set before CreateDirectory, so it is already true if the
                    // creation throws.
                    _wasFolderCreationNeeded = true;
                    System.IO.Directory.CreateDirectory(_destFolder);
                }

                // Copy files
                foreach (string sourceFile in System.IO.Directory.GetFiles(_sourceFolder, _searchPattern))
                {
                    string targetFile = System.IO.Path.Combine(_destFolder,
                        System.IO.Path.GetFileName(sourceFile));
                    // A file of the same name in the destination is overwritten. Each target path
                    // is recorded so that Disconnect removes only what was copied.
                    System.IO.File.Copy(sourceFile, targetFile, true);

                    _copiedFiles.Add(targetFile);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(String.Format("Unable to copy files from the requested folder {0} : {1}", _sourceFolder, ex.Message));
                // The error is logged and rethrown, and files copied before the failure stay in
                // the list.
                throw;
            }
        }

        public void Disconnect()
        {
            // Remove folder if we created it
            if (_wasFolderCreationNeeded)
            {
                // A folder this netlet created is deleted recursively with everything in it,
                // including files that were not copied here, and the per-file loop is skipped.
                Directory.Delete(_destFolder, true);
                return;
            }

            // Remove all files
            foreach (string fileName in _copiedFiles)
            {
                // A file that cannot be deleted is logged and skipped, so the remaining files are
                // still removed.
                try
                {
                    File.Delete(fileName);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(String.Format("Unable to remove file {0} : {1}", fileName, ex.Message));
                }
            }
        }

        public void SaveState(XmlElement elmToSaveTo)
        {
            elmToSaveTo.SetAttribute("sourceFolder", _sourceFolder);
            elmToSaveTo.SetAttribute("destinationFolder", _destFolder);
            elmToSaveTo.SetAttribute("searchPattern", _searchPattern);
            elmToSaveTo.SetAttribute("wasFolderCreated", _wasFolderCreationNeeded.ToString());

            // Save the copied files
            foreach (string file in _copiedFiles)
            {
                // Each copied path becomes a File child element with a path attribute, the form
                // that LoadState reads back.
                XmlElement elmFile = elmToSaveTo.OwnerDocument.CreateElement("File");
                elmFile.SetAttribute("path", file);
                elmToSaveTo.AppendChild(elmFile);
            }
        }

        /// <summary>
        /// Loads previous state from 'elementToLoadFrom'
        /// </summary>
        /// <param name="elmToLoadFrom"></param>
        public void LoadState(XmlElement elmToLoadFrom)
        {
            _copiedFiles.Clear();
            _sourceFolder = elmToLoadFrom.GetAttribute("sourceFolder");
            _destFolder = elmToLoadFrom.GetAttribute("destinationFolder");
            _searchPattern = elmToLoadFrom.GetAttribute("searchPattern");
            _wasFolderCreationNeeded = false;
            // A missing or unparsable wasFolderCreated attribute leaves the flag false, so
            // Disconnect falls back to deleting individual files.
            Boolean.TryParse(elmToLoadFrom.GetAttribute("wasFolderCreated"), out _wasFolderCreationNeeded);

            // Get all files
            foreach (XmlElement elmFile in elmToLoadFrom.SelectNodes("./File"))
            {
                string filePath = elmFile.GetAttribute("path");
                // Paths whose files no longer exist are dropped, so Disconnect only tries to
                // delete files that are still present.
                if (File.Exists(filePath))
                {
                    _copiedFiles.Add(filePath);
                }
            }

        }

        #endregion

    }
}
