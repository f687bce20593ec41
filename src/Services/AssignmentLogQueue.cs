/*
 * Keeps assignment observations as one JSON file each under a per-user folder and delivers them
 * through ApiService.SaveAssignmentObservationAsync. A file is deleted only after the server
 * accepts it. RecordAsync writes a file and then triggers FlushAsync; a 30-second timer and
 * ApiService.SetAuditUser also trigger it. Delivery reads only the current audit user's folder,
 * and each outcome is published through StatusMessage, PropertyChanged and StatusChanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using KatipBrowser.Models;
using Newtonsoft.Json;

namespace KatipBrowser.Services
{
    /// <summary>Durable assignment observations for the active user only.</summary>
    public sealed class AssignmentLogQueue:IDisposable,System.ComponentModel.INotifyPropertyChanged
    {
        private readonly ApiService _api;
        private readonly string _directory;
        private readonly Timer _timer;
        /// <summary>
        /// _gate serializes file writes; _deliveryGate lets only one flush run at a time.
        /// </summary>
        private readonly SemaphoreSlim _gate=new(1,1);
        private readonly SemaphoreSlim _deliveryGate=new(1,1);
        public event Action<string>? StatusChanged; public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        public string StatusMessage { get; private set; } = "";
        /// <summary>
        /// The default folder is LocalApplicationData\OsgbKatipBrowser\assignment-outbox; the timer
        /// fires 30 seconds after construction and then every 30 seconds.
        /// </summary>
        public AssignmentLogQueue(ApiService api,string? directory=null){_api=api;_directory=directory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"OsgbKatipBrowser","assignment-outbox");_timer=new Timer(_=>_=FlushAsync(),null,TimeSpan.FromSeconds(30),TimeSpan.FromSeconds(30));}
        public async Task RecordAsync(AssignmentObservation observation,int userId)
        {
            // All four ids must be positive, otherwise nothing is written.
            if(userId<=0||observation.ContractId<=0||observation.InstanceId<=0||observation.BranchId<=0)throw new InvalidOperationException("Sözleşme kayıt kimlikleri eksik.");
            await _gate.WaitAsync();
            // Each record is written under a random name with a .tmp suffix, flushed to disk, then
            // renamed to .json. A flush lists only *.json, so it never reads a half-written
            // record.
            try{var dir=Path.Combine(_directory,userId.ToString());Directory.CreateDirectory(dir);var path=Path.Combine(dir,Guid.NewGuid().ToString("N")+".json");var bytes=Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(observation));using(var f=new FileStream(path+".tmp",FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){f.Write(bytes);f.Flush(true);}File.Move(path+".tmp",path);}finally{_gate.Release();}
            Report("Sözleşme kaydı gönderilmeyi bekliyor.");_=FlushAsync();
        }
        public async Task FlushAsync()
        {
            // Zero-wait attempt: if a flush is already running, an overlapping call returns at
            // once instead of waiting.
            if(!await _deliveryGate.WaitAsync(0))return;
            try{int userId=_api.CurrentUserId;if(userId<=0)return;var dir=Path.Combine(_directory,userId.ToString());if(!Directory.Exists(dir))return;string? lastError=null;
                // Files are sent oldest first by creation time; if the audit user changes mid-loop
                // the flush stops, leaving the rest for that user's next flush.
                foreach(var path in Directory.GetFiles(dir,"*.json").OrderBy(File.GetCreationTimeUtc)){if(_api.CurrentUserId!=userId)return;
                    try{var json=await File.ReadAllTextAsync(path);var observation=JsonConvert.DeserializeObject<AssignmentObservation>(json)??throw new InvalidDataException("Boş kayıt dosyası.");
                        // A failing file stays in place and the loop moves on. The reason is "HTTP
                        // 503" for an HttpRequestException with a status, otherwise the exception
                        // type name, such as UnauthorizedAccessException.
                        await _api.SaveAssignmentObservationAsync(observation,userId);File.Delete(path);Report($"Sözleşme {observation.ContractId}: kayıt sunucuya kaydedildi.");}
                    catch(Exception ex){var reason=ex is HttpRequestException h&&h.StatusCode.HasValue?$"HTTP {(int)h.StatusCode.Value}":ex.GetType().Name;lastError=reason;Report($"Sözleşme kaydı gönderilemedi ({reason}); yerelde bekliyor, otomatik yeniden denenecek.");}
                }var pending=Directory.GetFiles(dir,"*.json").Length;Report(pending>0?$"{pending} sözleşme olayı yerelde bekliyor ({lastError ?? "bekliyor"}); gönderim otomatik yeniden denenecek.":"Sözleşme kayıtları sunucuya kaydedildi.");}
            catch{Report("Bekleyen sözleşme kayıtları okunamadı. Yerel kayıt klasörünü kontrol edin.");}finally{_deliveryGate.Release();}
        }
        /// <summary>
        /// Subscriber exceptions are swallowed so a faulty handler cannot abort a flush.
        /// </summary>
        private void Report(string message){StatusMessage=message;try{PropertyChanged?.Invoke(this,new System.ComponentModel.PropertyChangedEventArgs(nameof(StatusMessage)));}catch{}try{StatusChanged?.Invoke(message);}catch{}}
        public void Dispose()=>_timer.Dispose();
    }
}
