namespace SelneVex.Boost.NetworkDisk.Passive.WPF
{
    /// <summary>
    /// The data context of an NDiskBrowser: the files of the folder it shows.
    /// </summary>
    public class FileViewModel
    {
        public ObservableObject<FileModel> FileModels { get; set; }
    }
}
