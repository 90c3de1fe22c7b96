/*
 * Edits the saved library of detectors for one experiment type. The library is loaded into a
 * scratch experiment built by ExperimentEditor, so the detectors share that experiment's dye list.
 * The constructor picks the library file by type, rebinds each loaded assay to the current dye of
 * the same name, and splits the detectors into an editable set and a set kept aside. Save writes
 * both sets back together. BackupCurrentDetector and RestoreCurrentDetector bracket an edit of
 * CurrentDetector, so a restore undoes the changes made since the last backup.
 */
using System;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services.ExperimentEditHelpers
{
    public class TargetLibraryEditor
    {
        /// <summary>
        /// Scratch experiment; only its Detectors and Dyes are used here.
        /// </summary>
        private readonly Experiment _exper;
        private readonly IModelFile2<DetectorCollection> _detectorFile;
        // Library detectors with a dye that the current dye list lacks: not edited, saved back as loaded.
        private readonly DetectorCollection _unlistedDyeDetectors = new DetectorCollection();

        public DetectorCollection Detectors { get { return _exper.Detectors; } }
        public ExperimentType ExperimentType { get { return _exper.Properties.ExperimentType; } }
        public DyeCollection Dyes { get { return _exper.Dyes; } }

        public TargetLibraryEditor(ExperimentType experType, PlateType PlateType)
        {
            _exper = ExperimentEditor.CreateExperiment(experType, PlateType);

            // Clearing first leaves only library detectors in the list.
            _exper.Detectors.Clear();

            if (experType == ExperimentType.Absolute) _detectorFile = AppHelper.ConfigFile.GetAbsoluteDetectorFile();
            else if (experType == ExperimentType.Relative) _detectorFile = AppHelper.ConfigFile.GetRelativeDetectorFile();
            else if (experType == ExperimentType.Snp) _detectorFile = AppHelper.ConfigFile.GetSnpDetectorFile();
            else if (experType == ExperimentType.HRM) _detectorFile = AppHelper.ConfigFile.GetHRMDetectorFile();

            if (_detectorFile.Exists())
            {
                // Any failure while loading or reading the file is swallowed, leaving only the
                // detectors added before the failure.
                try
                {
                    var modelFileData = _detectorFile.Load();
                    // The separators '/', '-' and '.' are stripped so the stored save time
                    // compares as a plain digit string.
                    String timeString = modelFileData.Properties.Get("SaveTime").Replace("/", "").Replace("-", "").Replace(".", "");

                    // Relative libraries whose save-time string sorts before the fixed cutoff are
                    // not loaded at all. Save would then overwrite that file with only the
                    // detectors added in this session.
                    if (experType != ExperimentType.Relative ||
                        !("20120607".CompareTo(timeString) > 0))
                    {
                       var  detectors = modelFileData.Model;
                        foreach (var detector in detectors)
                        {
                            foreach (var assay in detector.Assays)
                            {
                                // Matched by name; when no current dye has that name, the loaded
                                // dye object is kept as it was.
                                assay.Dye = _exper.Dyes.Where(x => x.Name == assay.DyeName).FirstOrDefault() ?? assay.Dye;
                            }
                            // Detectors with any assay whose dye is not in the current dye list
                            // are not shown; Save writes them back unchanged.
                            if (detector.Assays.Any(x => !_exper.Dyes.Contains(x.Dye))) // 识别器对应的染料未必在染料列表设置中找到
                            {
                                _unlistedDyeDetectors.Add(detector);
                                continue;
                            }
                            _exper.Detectors.Add(detector);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public Detector CurrentDetector
        {
            get; set;
        }

        public Detector CreateDetector()
        {
            return ExperimentEditor.CreateDetector(_exper);
        }
        public Assay CreateAssay()
        {
            return ExperimentEditor.CreateAssay(_exper, this.CurrentDetector);
        }

        public void Save()
        {
            // Edited detectors come first in the saved file, followed by the set-aside ones.
            _detectorFile.Save(new DetectorCollection(_exper.Detectors.Concat(_unlistedDyeDetectors)));
        }

        private Detector _detectorBackup;
        public void BackupCurrentDetector()
        {
            // Deep clone, so edits to CurrentDetector do not reach the backup; CurrentDetector
            // must be set first.
            _detectorBackup = this.CurrentDetector.DeepClone();
        }
        ///<summary>使用备份恢复（会覆盖现有的值)</summary>
        public void RestoreCurrentDetector()
        {
            // Without a backup nothing changes. The backup is cleared after use, so a second
            // restore is a no-op until the next backup.
            if (_detectorBackup == null)
                return;

            // restore
            CurrentDetector.Assays.Clear();
            // CurrentDetector is updated in place rather than replaced, so other holders of the
            // same object see the restored values.
            CurrentDetector.Name = _detectorBackup.Name;
            CurrentDetector.IsSameTube = _detectorBackup.IsSameTube;
            foreach (var assay in _detectorBackup.Assays)
            {
                // The cloned assays move into CurrentDetector and are rebound to the experiment's
                // dyes; First throws if a dye name is no longer listed.
                assay.Dye = _exper.Dyes.Where(x => x.Name == assay.DyeName).First();
                CurrentDetector.Assays.Add(assay);
            }
            _detectorBackup = null;
        }
    }
}
