/*
 * Supplies pictures for the picker as observable collections, capped by maxCount, and saves an
 * image stream into a device folder.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Common.Models;

namespace Common.Services.Interfaces
{
    public interface IImageProvider
    {
        Task<ObservableCollection<Picture>> GetImagesAsync(int maxCount, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Takes the collection already shown along with the cap.
        /// </summary>
        Task<ObservableCollection<Picture>> GetUpdateAsync(ObservableCollection<Picture> currentCollection, int maxCount, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Unlike the other loads, this one takes no cancellation token.
        /// </summary>
        Task<ObservableCollection<Picture>> GetSmileysImages(List<string> smileySubfolders, int maxCount);

        Task SaveImageOnDeviceFolder(Stream streamfile, string imageName);
    }
}
