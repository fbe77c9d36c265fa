/*
 * Checks whether a URL answers with a success status before a deadline, using one shared
 * HttpClient and treating any error or timeout as unreachable.
 */
using System.Net.Http;

namespace CalmeLio.Services;

public static class ImageProbe
{
    private static readonly HttpClient Http = new();

    /// <summary>Cierto si la URL responde con éxito antes de <paramref name="timeoutMs"/> milisegundos.</summary>
    public static async Task<bool> IsReachableAsync(string url, int timeoutMs)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            // ResponseHeadersRead lets the call finish once headers arrive, so it does not wait
            // for the body; the token cancels it after timeoutMs.
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
