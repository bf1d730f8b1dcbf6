/*
 * Drives optical disc burning and erasing through IMAPI2 COM objects and exposes the state and
 * commands a UI binds to. The constructor starts a WMI watcher for changes on CD drives, lists the
 * recorders and measures free space on the selected disc. The burn command is enabled only while
 * the summed size of the item list fits that capacity. Burn and format each run on a background
 * STA thread that creates its own recorder object from the selected device's id and reports
 * progress through COM update events into BurnData and the bound percent and status properties. A
 * shared cancel flag is checked while items are added to the image and on each write progress
 * event, and IsBurning and IsFormating keep the list, burn and format commands disabled while
 * either operation runs.
 */
#region using

using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Windows;
using Microsoft.Win32.SafeHandles;
using System.Windows.Forms;

using BasicControlLib;
using IMAPI2;
using IMAPI2.Interop;
using IMAPI2.MediaItem;
using FENVOZO.Models;
using FENVOZO.BurnMedia;

using MessageBox = BasicControlLib.MessageBox;
using IStream = System.Runtime.InteropServices.ComTypes.IStream;

#endregion

namespace FENVOZO.BurnMedia
{
    /// <summary>
    /// Every property setter raises OnPropertyChanged with its own name, so bound views refresh on
    /// any assignment, even one that stores the same value again.
    /// </summary>
    public class BurnViewModel : SafeNotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Set once Dispose has run, so later calls to Dispose return without stopping the watcher
        /// a second time.
        /// </summary>
        private bool _disposed;
        private bool m_IsDeviceAvailable;
        /// <summary>
        /// Holds one IDiscRecorder2 per recorder id that IMAPI2 reported at construction; the list
        /// is filled once and not refreshed afterwards.
        /// </summary>
        private ObservableCollection<IDiscRecorder2> m_Devices = new ObservableCollection<IDiscRecorder2>();
        private IDiscRecorder2 m_SelectedDevice;
        /// <summary>
        /// The files and folders queued for the next burn; every change recomputes CurrentMediaSize
        /// through MediaItems_CollectionChanged.
        /// </summary>
        private ObservableCollection<IMediaItem> m_MediaItems = new ObservableCollection<IMediaItem>();
        private IMediaItem m_SelectedMedia;

        // advanced service
        private string m_VolumnLabel = DateTime.Now.ToString("yyyy_MM_dd");
        private bool m_CloseMedia;
        private bool m_EjectWhenBurnFinished;

        /// <summary>
        /// Three display strings for the verification choices, loaded from resources once when the
        /// object is built.
        /// </summary>
        private List<string> m_AvailableVerificationLevels = new List<string>
            {
                ResLoader.LoadString("ID_无"),
                ResLoader.LoadString("ID_快速"),
                ResLoader.LoadString("ID_完整")
            };
        /// <summary>
        /// Passed to IBurnVerification before writing, when the format object supports that
        /// interface.
        /// </summary>
        private IMAPI_BURN_VERIFICATION_LEVEL m_VerificationLevel = IMAPI_BURN_VERIFICATION_LEVEL.IMAPI_BURN_VERIFICATION_NONE;

        private IUICommand m_AddFileCommand;
        private IUICommand m_AddFolderCommand;
        private IUICommand m_RemoveCommand;

        private string m_MediaType;
        /// <summary>
        /// Starts at long.MaxValue, so until UpdateCapcity measures a disc the size test in the
        /// burn command never blocks.
        /// </summary>
        private long m_MaxMediaSize = long.MaxValue;
        /// <summary>
        /// Sum of SizeOnDisc over MediaItems, in the same bytes unit as MaxMediaSize.
        /// </summary>
        private long m_CurrentMediaSize;

        #region operation service

        private IUICommand m_DetectMediaTypeCommand;

        /// <summary>
        /// Stays null if building or starting the WMI query throws, in which case Dispose has
        /// nothing to stop.
        /// </summary>
        private ManagementEventWatcher m_EventWatcher = null;

        #endregion

        /// <summary>
        /// Shared by both update handlers; each one writes its fields here and then calls
        /// ReportProgress with it.
        /// </summary>
        private BurnData m_BurnData = new BurnData();
        private bool m_IsBurning;
        private float m_BurnPercent;
        private string m_BurnStatusText;
        private IUICommand m_BurnCommand;
        private IUICommand m_CancelCommand;
        /// <summary>
        /// Written by CancelCommand on the UI side and read on the burn thread; BurnAsync clears it
        /// at the start of each run.
        /// </summary>
        private bool m_isCanceled = false;

        private bool m_QuickFormat;
        private bool m_EjectWhenFormatFinished;
        private bool m_IsFormating;
        private float m_FormatPercent;
        private IUICommand m_FormatCommand;

        /// <summary>
        /// The order matters: InitDeviceList selects the first recorder, and only after that can
        /// UpdateCapcity measure the disc in it.
        /// </summary>
        public BurnViewModel()
        {
            InitEventHandlers();
            InitDeviceList();
            UpdateCapcity();
            // Subscribed last, so items added later are summed into CurrentMediaSize; the list is
            // empty at this point.
            MediaItems.CollectionChanged += MediaItems_CollectionChanged;
        }

        /// <summary>
        /// Sets up a WMI watcher whose events call Media_EventArrived, which re-measures the disc
        /// capacity; any failure is only logged and the watcher stays unset.
        /// </summary>
        private void InitEventHandlers()
        {
            ManagementOperationObserver observer = 
                new ManagementOperationObserver();
 
            ConnectionOptions options = new ConnectionOptions();
            options.EnablePrivileges = true;
            // EnablePrivileges is set on the connection options used for the local root\CIMV2
            // namespace.
            ManagementScope managementScope = new ManagementScope(@"root\CIMV2", options);

            try
            {
                WqlEventQuery query =
                       new WqlEventQuery();
                // Watches modifications of existing instances, which is what a media insert or
                // removal on an existing drive produces.
                query.EventClassName = "__InstanceModificationEvent";
                // WithinInterval makes WMI poll for the change every second.
                query.WithinInterval = new TimeSpan(0, 0, 1);
                // DriveType 5 is the Win32_LogicalDisk value for compact disc drives, so only
                // optical drives raise events.
                query.Condition = @"TargetInstance ISA 'Win32_LogicalDisk' and
            TargetInstance.DriveType = 5";
                m_EventWatcher =
                    new ManagementEventWatcher(managementScope, query);
                m_EventWatcher.EventArrived +=
                    new EventArrivedEventHandler(Media_EventArrived);

                // From here on events arrive until Dispose stops the watcher.
                m_EventWatcher.Start();
            }
            catch (Exception e)
            {
                FENVOZO.Models.Console.WriteLine(e.Message);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Runs for each modified optical drive and re-measures the selected recorder, whichever
        /// drive changed.
        /// </summary>
        void Media_EventArrived(object sender, EventArrivedEventArgs e)
        {
            // get the instance that has changed
            PropertyData pd = e.NewEvent.Properties["TargetInstance"];
            if (pd != null)
            {
                // The changed Win32_LogicalDisk instance; its Name is only written to the log
                // before the capacity is recomputed.
                ManagementBaseObject mbo = pd.Value as ManagementBaseObject;

                // print the value of a particular property (could also evaluate many props)
                FENVOZO.Models.Console.WriteLine("Media changed {0}", mbo.Properties["Name"].Value);
                UpdateCapcity();
            }
        }

        private void MediaItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Recomputed in full on every add, remove or reset; an empty list sums to 0, so the
            // burn command's size test passes but its count test fails.
            CurrentMediaSize = m_MediaItems.Sum(i => i.SizeOnDisc);
        }

        /// <summary>
        /// Sets MaxMediaSize to the free bytes on the selected recorder's disc, or to long.MaxValue
        /// when there is no recorder, no supported disc, or a COM error. Both COM objects are
        /// released in finally on every path, including the early return.
        /// </summary>
        private void UpdateCapcity()
        {
            IDiscRecorder2 discRecorder = m_SelectedDevice;
            MsftFileSystemImage fileSystem = null;

            MsftDiscFormat2Data discFormatData = null;

            try
            {
                discFormatData = new MsftDiscFormat2DataClass();
                if (discRecorder == null || !discFormatData.IsCurrentMediaSupported(discRecorder))
                {
                    // With no recorder or no supported disc, the limit is set to long.MaxValue. The
                    // size comparison in the burn command's CanExecute then never blocks, and only
                    // the other conditions apply.
                    MaxMediaSize = long.MaxValue;
                    return;
                }

                // The recorder must be attached before the physical media type can be read.
                discFormatData.Recorder = discRecorder;
                IMAPI_MEDIA_PHYSICAL_TYPE mediaType = discFormatData.CurrentPhysicalMediaType;
                fileSystem = new MsftFileSystemImageClass();
                // Image defaults are picked for the disc type, so the free block count fits that
                // kind of media.
                fileSystem.ChooseImageDefaultsForMediaType(mediaType);

                // On a disc that already holds data, importing the last session makes
                // FreeMediaBlocks count only the space that is still unused.
                if (!discFormatData.MediaHeuristicallyBlank)
                {
                    fileSystem.MultisessionInterfaces = discFormatData.MultisessionInterfaces;
                    fileSystem.ImportFileSystem();
                }

                // Get free sectors on media.
                long freeSectorsOnMedia = fileSystem.FreeMediaBlocks;
                // Optical data sectors are 2048 bytes, so 100000 free blocks give a limit of
                // 204800000 bytes.
                MaxMediaSize = 2048 * freeSectorsOnMedia;
            }
            catch (COMException)
            {
                // A disc that can't be measured leaves the capacity unknown, not the last disc's.
                MaxMediaSize = long.MaxValue;
            }
            finally
            {
                if (discFormatData != null)
                {
                    Marshal.ReleaseComObject(discFormatData);
                }

                if (fileSystem != null)
                {
                    Marshal.ReleaseComObject(fileSystem);
                }
            }
        }

        /// <summary>
        /// Builds one initialized recorder per device id that IMAPI2 enumerates and selects the
        /// first; the list stays empty and SelectedDevice null when IMAPI2 reports an unsupported
        /// environment.
        /// </summary>
        private void InitDeviceList()
        {
            MsftDiscMaster2 discMaster = null;
            try
            {
                discMaster = new MsftDiscMaster2Class();
                if (!discMaster.IsSupportedEnvironment)
                    return;
                // Enumerating the disc master yields the unique recorder id strings that
                // InitializeDiscRecorder takes.
                foreach (string device in discMaster)
                {
                    var recorder = new MsftDiscRecorder2Class();
                    recorder.InitializeDiscRecorder(device);
                    m_Devices.Add(recorder);
                }
                if (m_Devices.Count > 0)
                {
                    // Only the first recorder is selected; with none found, SelectedDevice stays
                    // null and both the burn and format commands stay disabled.
                    SelectedDevice = m_Devices[0];
                }
            }
            catch (COMException ex)
            {
                // Shows the COM error code in the resource message and then rethrows, so the
                // exception escapes the constructor.
                MessageBox.Show(string.Format(ResLoader.LoadString("ID_请安装IMAPI2"), ex.ErrorCode),
                    ResLoader.LoadString("ID_错误"), MessageBoxButton.OK, MessageBoxImage.Error);
                throw;
            }
            finally
            {
                if (discMaster != null)
                {
                    // Released in finally, including after the rethrow.
                    Marshal.ReleaseComObject(discMaster);
                }
            }
        }

        #region advance properties

        /// <summary>
        /// Standard dispose pattern: the finalizer is suppressed once the watcher has been stopped.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The argument is not checked; both the Dispose and finalizer paths stop and dispose the
        /// watcher once.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (_disposed)
                return;

            // Clean up the managed resources
            if (m_EventWatcher != null)
            {
                // Stopping before disposing ends event delivery, so Media_EventArrived is not
                // called after disposal.
                m_EventWatcher.Stop();
                m_EventWatcher.Dispose();
            }

            _disposed = true;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~BurnViewModel()
        {
            // Reached only if Dispose was never called, since Dispose suppresses finalization.
            Dispose(false);
        }

        /// <summary>
        /// Device can be used.
        /// </summary>
        public bool IsDeviceAvailable
        {
            get { return m_IsDeviceAvailable; }
            set
            {
                m_IsDeviceAvailable = value;
                OnPropertyChanged("IsDeviceAvailable");
            }
        }

        public ObservableCollection<IDiscRecorder2> Devices
        {
            get { return m_Devices; }
        }

        public IDiscRecorder2 SelectedDevice
        {
            get { return m_SelectedDevice; }
            set
            {
                m_SelectedDevice = value;
                OnPropertyChanged("SelectedDevice");
            }
        }

        public IMediaItem SelectedMedia
        {
            get { return m_SelectedMedia; }
            set
            {
                m_SelectedMedia = value;
                OnPropertyChanged("SelectedMedia");
            }
        }

        public ObservableCollection<IMediaItem> MediaItems
        {
            get
            {
                return m_MediaItems;
            }
        }

        /// <summary>
        /// Becomes the VolumeName of the image built in CreateMediaFileSystem; it defaults to the
        /// creation date written as year, month and day joined by underscores.
        /// </summary>
        public string VolumnLabel
        {
            get { return m_VolumnLabel; }
            set
            {
                m_VolumnLabel = value;
                OnPropertyChanged("VolumnLabel");
            }
        }

        public List<string> AvailableVerificationLevels
        {
            get
            {
                return m_AvailableVerificationLevels;
            }
        }

        /// <summary>
        /// Read on the burn thread when the format object is set up, so a change made during a burn
        /// does not affect that burn.
        /// </summary>
        public IMAPI_BURN_VERIFICATION_LEVEL VerificationLevel
        {
            get { return m_VerificationLevel; }
            set
            {
                m_VerificationLevel = value;
                OnPropertyChanged("VerificationLevel");
            }
        }
        
        /// <summary>
        /// Forcibly closes the media after the burn finishes. This prevents any additional sessions from being created on the media.
        /// </summary>
        public bool CloseMedia
        {
            get { return m_CloseMedia; }
            set
            {
                m_CloseMedia = value;
                OnPropertyChanged("CloseMedia");
            }
        }
        public bool EjectWhenBurnFinished
        {
            get { return m_EjectWhenBurnFinished; }
            set
            {
                m_EjectWhenBurnFinished = value;
                OnPropertyChanged("EjectWhenBurnFinished");
            }
        }

        /// <summary>
        /// Builds a GeneralCommand that adds one FileItem per file picked in a multi-select dialog;
        /// it is enabled only while nothing is burning or formatting.
        /// </summary>
        public IUICommand AddFileCommand
        {
            get
            {
                if (m_AddFileCommand == null)
                {
                    return new GeneralCommand(
                        (o) =>
                        {
                            OpenFileDialog dialog = new OpenFileDialog();
                            dialog.Multiselect = true;

                            DialogResult result = dialog.ShowDialog();

                            if (result == DialogResult.OK)
                            {
                                // Each selected path becomes its own item, and each Add raises
                                // CollectionChanged and updates CurrentMediaSize.
                                foreach (string filePath in dialog.FileNames)
                                {
                                    MediaItems.Add(new FileItem(filePath));
                                }
                            }
                        },
                        (o) =>
                        {
                            return !IsBurning && !IsFormating;
                        })
                        {
                            DisplayText = ResLoader.LoadString("ID_添加文件"),
                            Name = "AddFileCommand"
                        };
                }
                return m_AddFileCommand;
            }
        }

        /// <summary>
        /// Like AddFileCommand, but it adds the picked folder as a single DirectoryItem.
        /// </summary>
        public IUICommand AddFolderCommand
        {
            get
            {
                if (m_AddFolderCommand == null)
                {
                    return new GeneralCommand((o) =>
                    {
                        FolderBrowserDialog dialog = new FolderBrowserDialog();

                        DialogResult result = dialog.ShowDialog();

                        if (result == DialogResult.OK)
                        {
                            MediaItems.Add(new DirectoryItem(dialog.SelectedPath));
                        }
                    },
                    (o) =>
                    {
                        return !IsBurning && !IsFormating;
                    })
                    {
                        DisplayText = ResLoader.LoadString("ID_添加文件夹"),
                        Name = "AddFolderCommand"
                    };
                }
                return m_AddFolderCommand;
            }
        }

        /// <summary>
        /// Removes the selected item; it is enabled when the list is not empty and no burn or
        /// format is running.
        /// </summary>
        public IUICommand RemoveCommand
        {
            get
            {
                if (m_RemoveCommand == null)
                {
                    return new GeneralCommand((o) =>
                    {
                        try
                        {
                            // Remove returns false and changes nothing when SelectedMedia is not
                            // in the list; any exception is swallowed.
                            MediaItems.Remove(SelectedMedia);
                        }
                        catch
                        {
                        }
                    },
                    (o) =>
                    {
                        return !IsBurning && !IsFormating && MediaItems.Count > 0;
                    })
                    {
                        DisplayText = ResLoader.LoadString("ID_删除"),
                        Name = "RemoveMedia"
                    };
                }
                return m_RemoveCommand;
            }
        }

        public string MediaType
        {
            get { return m_MediaType; }
            set
            {
                m_MediaType = value;
                OnPropertyChanged("MediaType");
            }
        }

        /// <summary>
        /// The free capacity in bytes from UpdateCapcity, compared with CurrentMediaSize by the
        /// burn command.
        /// </summary>
        public long MaxMediaSize
        {
            get { return m_MaxMediaSize; }
            set
            {
                m_MaxMediaSize = value;
                OnPropertyChanged("MaxMediaSize");
            }
        }
        /// <summary>
        /// Set by MediaItems_CollectionChanged; for example, items of 300 and 500 bytes give 800.
        /// </summary>
        public long CurrentMediaSize
        {
            get { return m_CurrentMediaSize; }
            set
            {
                m_CurrentMediaSize = value;
                OnPropertyChanged("CurrentMediaSize");
            }
        }

        #endregion

        #region operation service

        /// <summary>
        /// Reads the physical media type of the selected recorder's disc into MediaType as the enum
        /// member's name; it does nothing without a selected device and is always enabled.
        /// </summary>
        public IUICommand DetectMediaTypeCommand
        {
            get
            {
                if (m_DetectMediaTypeCommand == null)
                {
                    return new GeneralCommand((o) =>
                    {
                        if (m_SelectedDevice == null)
                        {
                            return;
                        }
                        MsftDiscFormat2Data discFormatData = null;
                        try
                        {
                            discFormatData = new MsftDiscFormat2DataClass();
                            discFormatData.Recorder = m_SelectedDevice;
                            // A COM error, such as an empty drive, is swallowed and leaves
                            // MediaType at its previous value.
                            MediaType = discFormatData.CurrentPhysicalMediaType.ToString();
                        }
                        catch (COMException)
                        {
                        }
                        finally
                        {
                            if (discFormatData != null)
                            {
                                Marshal.ReleaseComObject(discFormatData);
                            }
                        }
                    },
                    (o) =>
                    {
                        return true;
                    })
                    {
                        DisplayText = ResLoader.LoadString("ID_检测介质类型")
                    };
                }
                return m_DetectMediaTypeCommand;
            }
        }

        #endregion

        #region burn service

        /// <summary>
        /// Filled by the file-system and write update handlers; the burn thread also stores the
        /// recorder id in it.
        /// </summary>
        public BurnData BurnData
        {
            get { return m_BurnData; }
            set
            {
                m_BurnData = value;
                OnPropertyChanged("BurnData");
            }
        }

        public bool IsBurning
        {
            get { return m_IsBurning; }
            set
            {
                m_IsBurning = value;
                OnPropertyChanged("IsBurning");
            }
        }

        public float BurnPercent
        {
            get { return m_BurnPercent; }
            set
            {
                m_BurnPercent = value;
                OnPropertyChanged("BurnPercent");
            }
        }

        public string BurnStatusText
        {
            get { return m_BurnStatusText; }
            set
            {
                m_BurnStatusText = value;
                OnPropertyChanged("BurnStatusText");
            }
        }

        /// <summary>
        /// Marks the model busy and starts the burn thread; it is enabled only with items queued, a
        /// size within capacity, a selected device and no operation running.
        /// </summary>
        public IUICommand BurnCommand
        {
            get
            {
                if (m_BurnCommand == null)
                {
                    return new GeneralCommand((o) => 
                    {
                        // IsBurning is set on the calling thread before the worker starts, so
                        // every command that checks it is disabled at once and a second click
                        // cannot start another burn.
                        IsBurning = true;
                        BurnAsync();
                    },
                    (o) =>
                    {
                        // With 800 bytes queued and MaxMediaSize 700, the size test fails and the
                        // command stays disabled; with no measured disc MaxMediaSize is
                        // long.MaxValue and the test passes.
                        return MediaItems.Count > 0 && CurrentMediaSize <= MaxMediaSize &&
                            !IsBurning && !IsFormating && m_SelectedDevice != null;
                    })
                    {
                        DisplayText = ResLoader.LoadString("ID_Burn")
                    };
                }
                return m_BurnCommand;
            }
        }

        /// <summary>
        /// Runs the burn on a new thread in three steps: set up the recorder and format objects,
        /// build the image stream, then write it, with an optional eject at the end. The finally
        /// block releases the COM objects and clears IsBurning on every exit, including
        /// cancellation and errors.
        /// </summary>
        private void BurnAsync()
        {
            Thread thread =
                new Thread(
                    new ThreadStart(
                        () =>
                        {
                            // Cleared at the start so a cancel left over from an earlier run does
                            // not stop this one.
                            m_isCanceled = false;
                            MsftDiscRecorder2 discRecorder = null;
                            MsftDiscFormat2Data discFormatData = null;
                            int hr = 0;
                            try
                            {
                                // A new recorder object is built on this thread from the selected
                                // device's id instead of using the one held in Devices.
                                discRecorder = new MsftDiscRecorder2Class();
                                m_BurnData.UniqueRecorderId = m_SelectedDevice.ActiveDiscRecorder;
                                discRecorder.InitializeDiscRecorder(m_BurnData.UniqueRecorderId);
                                // ForceMediaToBeClosed takes the CloseMedia option, which closes
                                // the disc to further sessions after writing.
                                discFormatData = new MsftDiscFormat2DataClass
                                {
                                    Recorder = discRecorder,
                                    ClientName = "FENVOZO",
                                    ForceMediaToBeClosed = m_CloseMedia
                                };

                                //设置刻录时的校验类型
                                IBurnVerification burnVerification = discFormatData as IBurnVerification;
                                if (burnVerification != null)
                                {
                                    // The format object may not support IBurnVerification, and in
                                    // that case the chosen level is not applied.
                                    burnVerification.BurnVerificationLevel = m_VerificationLevel;
                                }
                                object[] multisessionInterfaces = null;
                                // Multisession interfaces are passed on only for a disc that
                                // already has data, so the new image continues its existing file
                                // system.
                                if (!discFormatData.MediaHeuristicallyBlank)
                                {
                                    multisessionInterfaces = discFormatData.MultisessionInterfaces;
                                }

                                IStream fileSystem;
                                // A false result means the build was cancelled or failed; the
                                // return still passes through the outer finally, which releases
                                // the objects and clears IsBurning.
                                if (!CreateMediaFileSystem(discRecorder, multisessionInterfaces, out fileSystem))
                                {
                                    return;
                                }
                                // Subscribed just for the Write call, so progress and cancel
                                // checks run while data is written.
                                discFormatData.Update += discFormatData_Update;
                                try
                                {
                                    // A COM failure during writing is shown and its code kept in
                                    // hr, and the code then goes on to unsubscribe and the
                                    // optional eject.
                                    discFormatData.Write(fileSystem);
                                    hr = 0;
                                }
                                catch (COMException ex)
                                {
                                    hr = ex.ErrorCode;
                                    MessageBox.Show(ex.Message, ResLoader.LoadString("ID_刻录失败"),
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                                finally
                                {
                                    if (fileSystem != null)
                                    {
                                        // The image stream returned by CreateMediaFileSystem is
                                        // owned here and fully released once Write is done.
                                        Marshal.FinalReleaseComObject(fileSystem);
                                    }
                                }

                                // cleanup recorder object
                                discFormatData.Update -= discFormatData_Update;
                                // The eject runs whether Write succeeded or its error was shown.
                                if (m_EjectWhenBurnFinished)
                                {
                                    discRecorder.EjectMedia();
                                }
                            }
                            catch (COMException ex)
                            {
                                MessageBox.Show(ex.Message, ResLoader.LoadString("ID_刻录失败"),
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                                hr = ex.ErrorCode;
                            }
                            finally
                            {
                                if (discRecorder != null)
                                {
                                    Marshal.ReleaseComObject(discRecorder);
                                }

                                if (discFormatData != null)
                                {
                                    Marshal.ReleaseComObject(discFormatData);
                                }
                                // Set on the burn thread; it re-enables the list, burn and format
                                // commands.
                                IsBurning = false;
                            }
                        }));

            // A background thread does not keep the process alive, and the STA apartment is where
            // the IMAPI2 objects made on it are used.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Name = "Burn";
            thread.Start();
        }

        /// <summary>
        /// Builds an ISO9660 plus Joliet image of all MediaItems and returns its stream in
        /// dataStream. It returns false with a null stream when cancelled or on a COM error; the
        /// caller owns the stream on success.
        /// </summary>
        private bool CreateMediaFileSystem(IDiscRecorder2 discRecorder, object[] multisessionInterfaces, out IStream dataStream)
        {
            MsftFileSystemImage fileSystemImage = null;
            
            try
            {
                fileSystemImage = new MsftFileSystemImageClass();
                // Defaults come from the media in the given recorder, so limits such as the image
                // size match that disc.
                fileSystemImage.ChooseImageDefaults(discRecorder);
                fileSystemImage.FileSystemsToCreate = FsiFileSystems.FsiFileSystemISO9660 | FsiFileSystems.FsiFileSystemJoliet;
                fileSystemImage.VolumeName = VolumnLabel;

                fileSystemImage.Update += fileSystemImage_Update;
                // Importing the earlier session lets the new image keep the files already on the
                // disc.
                if (multisessionInterfaces != null)
                {
                    fileSystemImage.MultisessionInterfaces = multisessionInterfaces;
                    fileSystemImage.ImportFileSystem();
                }

                var root = fileSystemImage.Root;

                // Each item adds itself below the image root, and fileSystemImage_Update reports
                // the files as they are added.
                foreach (IMediaItem item in MediaItems)
                {
                    // The cancel flag is checked only between items, so one large folder is added
                    // in full before a cancel is seen.
                    if (m_isCanceled)
                    {
                        break;
                    }
                    item.AddToFileSystem(root);
                }
                fileSystemImage.Update -= fileSystemImage_Update;

                // After a cancel no image is produced and the burn thread returns without writing.
                if (m_isCanceled)
                {
                    dataStream = null;
                    return false;
                }

                // Only the image stream is kept; the image object itself is released in finally.
                dataStream = fileSystemImage.CreateResultImage().ImageStream;
            }
            catch (COMException ex)
            {
                MessageBox.Show(ex.Message, ResLoader.LoadString("ID_创建文件系统失败"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                dataStream = null;
                return false;
            }
            finally
            {
                if (fileSystemImage != null)
                {
                    Marshal.ReleaseComObject(fileSystemImage);
                }
            }
            return true;
        }

        /// <summary>
        /// Handles the image's progress event while items are added; for each named file it puts a
        /// status message and the file-system task into BurnData and reports it.
        /// </summary>
        [PreserveSig]
        void fileSystemImage_Update([In][MarshalAs(UnmanagedType.IDispatch)] object sender,
            [In][MarshalAs(UnmanagedType.BStr)] string currentFile, [In] int copiedSectors, [In] int totalSectors)
        {
            int progress = 0;

            // Both counts must be positive, so the division never divides by zero.
            if (copiedSectors > 0 && totalSectors > 0)
            {
                progress = copiedSectors * 100 / totalSectors;
            }

            // Only the file name, not the full path, goes into the status text.
            if (!string.IsNullOrEmpty(currentFile))
            {
                FileInfo fileInfo = new FileInfo(currentFile);
                BurnData.StatusMessage = string.Format(ResLoader.LoadString("ID_AddingFile"), fileInfo.Name);

                BurnData.Task = BURN_MEDIA_TASK.BURN_MEDIA_TASK_FILE_SYSTEM;
                ReportProgress(BurnData);
            }

        }

        /// <summary>
        /// Handles each write progress event on the burn thread: it cancels the write when
        /// requested, otherwise it copies the event data into BurnData and reports it.
        /// </summary>
        [PreserveSig]
        void discFormatData_Update([In][MarshalAs(UnmanagedType.IDispatch)] object sender, 
            [In][MarshalAs(UnmanagedType.IDispatch)] object progress)
        {
            // A cancel is turned into CancelWrite on the writer that raised the event, and no
            // progress is reported for that event.
            if (m_isCanceled)
            {
                var writer = (IDiscFormat2Data)sender;
                writer.CancelWrite();
                return;
            }
            // The progress argument carries the action, times, sector range and buffer counts of
            // the write.
            IDiscFormat2DataEventArgs eventArgs = (IDiscFormat2DataEventArgs)progress;

            BurnData.Task = BURN_MEDIA_TASK.BURN_MEDIA_TASK_WRITING;
            BurnData.ElapsedTime = eventArgs.ElapsedTime;
            BurnData.RemainingTime = eventArgs.RemainingTime;
            BurnData.TotalTime = eventArgs.TotalTime;
            BurnData.CurrentAction = eventArgs.CurrentAction;
            BurnData.StartLba = eventArgs.StartLba;
            BurnData.SectorCount = eventArgs.SectorCount;
            BurnData.LastReadLba = eventArgs.LastReadLba;
            BurnData.LastWrittenLba = eventArgs.LastWrittenLba;
            BurnData.TotalSystemBuffer = eventArgs.TotalSystemBuffer;
            BurnData.UsedSystemBuffer = eventArgs.UsedSystemBuffer;
            BurnData.FreeSystemBuffer = eventArgs.FreeSystemBuffer;

            ReportProgress(BurnData);
        }

        /// <summary>
        /// Turns BurnData into BurnStatusText and BurnPercent. In the file-system stage it shows
        /// the stored message; in the writing stage it maps the current action to a resource
        /// string, and only the data-writing action changes BurnPercent. Any other task leaves both
        /// properties as they are.
        /// </summary>
        private void ReportProgress(BurnData burnData)
        {
            if (burnData.Task == BURN_MEDIA_TASK.BURN_MEDIA_TASK_FILE_SYSTEM)
            {
                BurnStatusText = burnData.StatusMessage;
            }
            else if (burnData.Task == BURN_MEDIA_TASK.BURN_MEDIA_TASK_WRITING)
            {
                switch (burnData.CurrentAction)
                {
                    case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_VALIDATING_MEDIA:
                        BurnStatusText = ResLoader.LoadString("ID_ValidatingMedia");
                        break;
                    case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_FORMATTING_MEDIA:
                        BurnStatusText = ResLoader.LoadString("ID_FormattingMedia");
                        break;
                    case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_INITIALIZING_HARDWARE:
                        BurnStatusText = ResLoader.LoadString("ID_InitializingHardware");
                        break;
                    case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_CALIBRATING_POWER:
                        BurnStatusText = ResLoader.LoadString("ID_Optimizing");
                        break;
                    case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_WRITING_DATA:
                        // Sectors written so far, counted from the first sector of this write.
                        long lastWrittenSector = burnData.LastWrittenLba - burnData.StartLba;
                        if (lastWrittenSector > 0 && burnData.SectorCount > 0)
                        {
                            // The product is formed in long; with StartLba 500, LastWrittenLba
                            // 1500 and SectorCount 4000 this gives 1000 sectors and 25 percent.
                            int percent = (int)(100 * lastWrittenSector / burnData.SectorCount);
                            BurnStatusText = string.Format(ResLoader.LoadString("ID_Progress"), percent);
                            BurnPercent = percent;
                        }
                        else
                        {
                            BurnStatusText = string.Format(ResLoader.LoadString("ID_Progress"), 0);
                            BurnPercent = 0;
                        }
                        break;
                    case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_FINALIZATION:
                        BurnStatusText = ResLoader.LoadString("ID_Finalizing");
                        break;
                    case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_COMPLETED:
                        BurnStatusText = ResLoader.LoadString("ID_Completed");
                        break;
                    case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_VERIFYING:
                        BurnStatusText = ResLoader.LoadString("ID_Verifying");
                        break;
                }
            }
        }

        /// <summary>
        /// Sets the cancel flag the burn thread checks; it is enabled only while a burn runs, so it
        /// has no effect on formatting.
        /// </summary>
        public IUICommand CancelCommand
        {
            get
            {
                if (m_CancelCommand == null)
                {
                    return new GeneralCommand((o) =>
                    {
                        m_isCanceled = true;
                    },
                    (o) =>
                    {
                        return IsBurning;
                    })
                    {
                        DisplayText = ResLoader.LoadString("ID_取消")
                    };
                }
                return m_CancelCommand;
            }
        }

        #endregion

        #region format service

        public bool QuickFormat
        {
            get
            {
                return m_QuickFormat;
            }
            set
            {
                m_QuickFormat = value;
                OnPropertyChanged("QuickFormat");
            }
        }
        public bool EjectWhenFormatFinished
        {
            get
            {
                return m_EjectWhenFormatFinished;
            }
            set
            {
                m_EjectWhenFormatFinished = value;
                OnPropertyChanged("EjectWhenFormatFinished");
            }
        }
        public bool IsFormating
        {
            get
            {
                return m_IsFormating;
            }
            set
            {
                m_IsFormating = value;
                OnPropertyChanged("IsFormating");
            }
        }
        public float FormatPercent
        {
            get
            {
                return m_FormatPercent;
            }
            set
            {
                m_FormatPercent = value;
                OnPropertyChanged("FormatPercent");
            }
        }

        /// <summary>
        /// Marks the model as formatting and starts the erase thread; it is enabled with a selected
        /// device and no burn or format running.
        /// </summary>
        public IUICommand FormatCommand
        {
            get
            {
                if (m_FormatCommand == null)
                {
                    return new GeneralCommand((o) =>
                    {
                        // Set before the thread starts, so the add, remove, burn and format
                        // commands are disabled at once.
                        IsFormating = true;
                        FormatAsync();
                    },
                    (o) =>
                    {
                        return !IsFormating && !IsBurning && m_SelectedDevice != null;
                    })
                    {
                        DisplayText = ResLoader.LoadString("ID_格式化"),
                        Name = "FormatCommand"
                    };
                }
                return m_FormatCommand;
            }
        }

        /// <summary>
        /// Erases the disc in the selected recorder on a background STA thread, quick or full
        /// according to QuickFormat, and can eject it afterwards. COM errors are shown, and
        /// IsFormating is cleared once the objects are released.
        /// </summary>
        private void FormatAsync()
        {
            Thread thread =
                new Thread(
                    new ThreadStart(
                        () =>
                        {
                            MsftDiscRecorder2 discRecorder = null;
                            MsftDiscFormat2Erase discFormatErase = null;
                            try
                            {
                                discRecorder = new MsftDiscRecorder2Class();
                                // As with burning, this thread gets its own recorder object built
                                // from the selected device's id.
                                discRecorder.InitializeDiscRecorder(m_SelectedDevice.ActiveDiscRecorder);
                                // FullErase is the opposite of QuickFormat, so QuickFormat set to
                                // false asks for a full erase.
                                discFormatErase = new MsftDiscFormat2EraseClass
                                {
                                    Recorder = discRecorder,
                                    ClientName = "FENVOZO",
                                    FullErase = !m_QuickFormat
                                };

                                // Subscribed for the duration of EraseMedia, so FormatPercent
                                // follows the erase.
                                discFormatErase.Update += discFormatErase_Update;

                                try
                                {
                                    // An erase failure is shown here, and the code still goes on
                                    // to unsubscribe and eject.
                                    discFormatErase.EraseMedia();
                                }
                                catch (COMException comEx)
                                {
                                    MessageBox.Show(comEx.Message, ResLoader.LoadString("ID_错误"),
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                                }

                                // cleanup recorder object
                                discFormatErase.Update -= discFormatErase_Update;
                                if (EjectWhenFormatFinished)
                                {
                                    discRecorder.EjectMedia();
                                }
                            }
                            catch (COMException ex)
                            {
                                MessageBox.Show(ex.Message, ResLoader.LoadString("ID_错误"),
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            finally
                            {
                                if (discRecorder != null)
                                {
                                    Marshal.ReleaseComObject(discRecorder);
                                }

                                if (discFormatErase != null)
                                {
                                    Marshal.ReleaseComObject(discFormatErase);
                                }
                            }
                            // Placed after the finally block, so it runs once both COM objects
                            // have been released.
                            IsFormating = false;
                        }));

            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Name = "Burn";
            thread.Start();
        }

        /// <summary>
        /// Turns the erase progress in seconds into FormatPercent; events without a positive
        /// estimate are ignored.
        /// </summary>
        [PreserveSig]
        void discFormatErase_Update([In][MarshalAs(UnmanagedType.IDispatch)] object sender,
            int elapsedSeconds, int estimatedTotalSeconds)
        {
            // A zero or negative estimate would make the division below invalid, so the event is
            // skipped and FormatPercent keeps its last value.
            if (estimatedTotalSeconds <= 0)
            {
                return;
            }
            // Integer percent, for example 30 of 120 seconds gives 25.
            int progress = elapsedSeconds * 100 / estimatedTotalSeconds;
            FormatPercent = progress;
        }

        #endregion
    }
}
