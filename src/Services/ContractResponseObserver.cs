/*
 * Watches the embedded browser's network traffic through the DevTools protocol for responses from
 * one endpoint. It pulls a contract id and an instance id out of each JSON body and passes them to
 * the record callback. Matching request ids wait in _pending between the response event and the
 * loading-finished event, because the body is fetched only after loading ends. StartAsync enables
 * the network events; Dispose detaches the handlers and the client.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using CefSharp;
using CefSharp.DevTools.Network;
using KatipBrowser.Models;

namespace KatipBrowser.Services;

public sealed class ContractResponseObserver : IDisposable
{
    private readonly CefSharp.DevTools.DevToolsClient _client;
    private readonly Func<AssignmentObservation, Task> _record;
    private readonly Action<string> _status;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _pending = new();
    private bool _disposed;
    public ContractResponseObserver(IBrowser browser, Func<AssignmentObservation, Task> record, Action<string> status)
    {
        _client = browser.GetDevToolsClient(); _record = record; _status = status;
        _client.Network.ResponseReceived += Received;
        _client.Network.LoadingFinished += Finished;
        _client.Network.LoadingFailed += Failed;
    }
    public async Task StartAsync()
    {
        await _client.Network.EnableAsync();
        _status("Sözleşme ağ yanıtı takibi hazır.");
    }
    private void Received(object? sender, ResponseReceivedEventArgs e)
    {
        // Only an HTTPS, default-port response from the fixed host and path is tracked, stamped
        // with the time its response event arrived.
        if (Uri.TryCreate(e.Response.Url, UriKind.Absolute, out var u) && u.Scheme == "https" && u.IsDefaultPort && u.Host == "isgkatip.csgb.gov.tr" && u.AbsolutePath == "/be/quote/updateFlowInstance") _pending[e.RequestId] = DateTimeOffset.UtcNow;
    }
    private void Failed(object? sender, LoadingFailedEventArgs e) => _pending.TryRemove(e.RequestId, out _);
    private async void Finished(object? sender, LoadingFinishedEventArgs e)
    {
        // TryRemove lets each request be handled at most once. Failed loads were already removed
        // and are skipped here.
        if (_disposed || !_pending.TryRemove(e.RequestId, out var observed)) return;
        try
        {
            var body = await _client.Network.GetResponseBodyAsync(e.RequestId);
            var raw = body.Base64Encoded ? Encoding.UTF8.GetString(Convert.FromBase64String(body.Body)) : body.Body;
            using var json = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 64 });
            // The fields may sit under a "body" wrapper or at the root. ToString gives a number's
            // raw text or a string's value, so both 42 and "42" parse. Missing or non-positive ids
            // end quietly.
            var b = json.RootElement.TryGetProperty("body", out var wrapped) ? wrapped : json.RootElement;
            if (!b.TryGetProperty("cardInstance", out var card) || !card.TryGetProperty("contrId", out var cid) ||
                !b.TryGetProperty("businessInteractionInstanceId", out var iid) || !long.TryParse(cid.ToString(), out var contractId) || contractId <= 0 ||
                !long.TryParse(iid.ToString(), out var instanceId) || instanceId <= 0) return;
            // Checked again because disposal can happen while the body is being fetched.
            if (_disposed) return;
            await _record(new AssignmentObservation { ContractId = contractId, InstanceId = instanceId, RawResponse = raw, ObservedAtUtc = observed, Status = "Started" });
        }
        catch (Exception ex) { if (!_disposed) _status("Sözleşme yanıtı kaydedilemedi (" + ex.GetType().Name + ")."); }
    }
    public void Dispose() { _disposed = true; _client.Network.ResponseReceived -= Received; _client.Network.LoadingFinished -= Finished; _client.Network.LoadingFailed -= Failed; _client.Dispose(); _pending.Clear(); }
}
