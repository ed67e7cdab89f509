/*
 * Wraps one connection made by the native shim library, identified by the uint handle in
 * _czHandle, where 0 means not connected. ConnectAsync resolves the address and opens the handle.
 * Send and Read then use the handle synchronously with the configured timeout, and a failed Send
 * or Read disposes the connection before throwing SslConnectException. Dispose is the only place
 * that closes the handle and resets it to 0, so later calls fail with "Socket is not connected."
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Ssl.Exceptions;
using Shared.Utility.Url;
using Shared.Vpn;

namespace Shared.Ssl;

public class SslSocket : ICommunication
{
    private Uri _url;
    private readonly string _validationCertificate;
    private readonly SpaConfig _spa;
    private readonly string _overrideSrcIp;
    private readonly string _debugName;

    private readonly int _timeout;
    /// <summary>
    /// Set by ConnectAsync on success and cleared only by Dispose.
    /// </summary>
    uint _czHandle;

    private DateTime _connectionTime;
    private readonly object _disposeLock;

    public SslSocket(Uri url, string validationCertificate, SpaConfig spa, string overrideSrcIp = null, int? timeout = default, string debugName = "")
    {
        _url = url;
        _validationCertificate = validationCertificate;
        _spa = spa;
        _overrideSrcIp = overrideSrcIp;
        _debugName = debugName;
        // Defaults to 10; Read adds extraTimeout to it.
        _timeout = timeout ?? 10;
        _disposeLock = new object();
    }

    public async Task ConnectAsync(string ipAddress = null)
    {
        // A second connect without a Dispose in between throws.
        if (_czHandle != 0)
        {
            Log.Debug(this.DebugInformation() + " : Connect: Connecting on a already used czHandle");
            throw new InvalidOperationException("There is already existing handle.");
        }

        string hostname = "";
        string ip = _url?.Host;

        // An explicit ipAddress skips the lookup; otherwise the host of the lookup's first item is
        // used.
        var resolvedAddress = ipAddress ?? (await UrlLookup.LookUpAsync(_url).ConfigureAwait(false)).Item1?.Host;
        if (resolvedAddress == null)
        {
            throw new DnsNotResolvedException("Failed to resolve hostname.");
        }

        // the service needs to always use the ip address to handle case where ipv4 and ipv6 addresses are resolving from the url
        // but we can present the original hostname towards headend when using ipv6
        if (resolvedAddress.Contains(":"))
        {
            // Uri.Host returns IPv6 literals in brackets, so "::1" becomes "[::1]" to make the
            // comparison below meaningful.
            resolvedAddress = "[" + resolvedAddress + "]";
        }

        // If the URL host is a name, the name goes in hostname and the resolved literal in ip. If
        // the host already equals the resolved literal, hostname stays empty and ip is the host.
        var hasResolvedNewIp = resolvedAddress != _url?.Host;
        if (hasResolvedNewIp)
        {
            // if original host is not already an ip address it need to be present to headend
            if (_url != null && !_url.Host.Contains(":") && !IPAddress.TryParse(_url.Host, out _))
            {
                hostname = _url.Host;
            }

            // always use resolved ip when connecting
            ip = resolvedAddress;
        }

        // Brackets only serve the comparison; the native call gets the bare literal.
        ip = ip?.Replace("[", "").Replace("]", "");
            
        Log.Info($"Trying to connect '{hostname}/{ip}' with SPA key name '{_spa?.Name}'.");

        // SPA runs in "udp-tcp" mode only when a SpaConfig was given.
        var spaMode = _spa == null ? "none" : "udp-tcp";
        _czHandle = SslWrapper.shim_connect(
            id: _url?.Host,
            hostname: hostname,
            ip: ip,
            port: _url?.Port ?? 0,
            timeout: _timeout,
            tunnel: false,
            dtls: false,
            quic: false,
            clientP12: null,
            caCertificate: _validationCertificate, 
            spaMode: spaMode,
            spaName: _spa?.Name, 
            spaKey: _spa?.Key, 
            overrideSrcIp: _overrideSrcIp, 
            clientVersion: null, 
            connectionBrokers: null,
            out var vpnDriverError);
            
        // A zero handle means failure, and the driver's error code becomes the thrown exception.
        if (_czHandle == 0)
        {
            Log.Info($"{this.DebugInformation()} : Connection failed. {vpnDriverError.ToLogString()}");
                
            throw vpnDriverError.VpnErrorCode.ToException();
        }
            
        Log.Debug(this.DebugInformation() + " : Connect: Connected " + _debugName);

        _connectionTime = DateTime.Now;
    }

    public void Send(byte[] data)
    {
        if (_czHandle == 0)
        {
            Log.Debug(DebugInformation() + " : Send: Tried to send on a closed socket");
            throw new SslConnectException("Socket is not connected.");
        }

        if (Log.IsDumpEnabled)
        {
            var str = BufferAsString(data);
            Log.Dump($"{DebugInformation()} : Send: octetCount {data.Length}, data: '{str}'");
        }

        var sent = SslWrapper.shim_write(_czHandle, data, data.Length, _timeout);

        // The caller's buffer is zeroed right after writing, so callers must not reuse data after
        // Send. The length used in the check below is unaffected.
        Array.Clear(data, 0, data.Length);

        // A short write counts as failure: the driver error is logged, the connection is closed
        // and a localized exception is thrown.
        if (sent != data.Length)
        {
            SslWrapper.shim_get_last_error(_czHandle, out var vpnDriverError);
            LogErrorMaybe($"{DebugInformation()}: Send failed. Bytes written '{sent}' is not equal to '{data.Length}'. {vpnDriverError.ToLogString()}");

            Dispose();
            throw new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
        }
    }

    public Task SendAsync(byte[] data)
    {
        throw new NotSupportedException();
    }

    private static bool IsPrintableString(string str)
    {
        foreach (var c in str)
        {
            // Any control character except newline and carriage return (tab included) marks the
            // text as unprintable.
            if (char.IsControl(c) && c != '\n' && c != '\r')
            {
                return false;
            }
        }
            
        return true;
    }

    private static string BufferAsString(byte[] receivedBuffer)
    {
        // some messages are not printable, this is to make sure the log contains something
        var str = Encoding.UTF8.GetString(receivedBuffer, 0, receivedBuffer.Length);
        return IsPrintableString(str) ? str : Convert.ToBase64String(receivedBuffer);
    }

    public byte[] Read(int extraTimeout = 0)
    {
        if (_czHandle == 0)
        {
            Log.Debug(this.DebugInformation() + " : Read: Tried to read on a closed socket.");
            throw new SslConnectException("Socket is not connected.");
        }

        // One call returns at most 16384 bytes.
        byte[] buffer = new byte[16 * 1024];
        var valueRead = SslWrapper.shim_read(_czHandle, buffer, buffer.Length, _timeout + extraTimeout);

        if (valueRead > 0)
        {
            var receivedBuffer = new byte[valueRead];
            // Only the bytes read are copied out, and the scratch buffer is then zeroed.
            Array.Copy(buffer, receivedBuffer, valueRead);
            Array.Clear(buffer, 0, buffer.Length);
            
            if (Log.IsDumpEnabled)
            {
                var str = BufferAsString(receivedBuffer);
                Log.Dump($"{DebugInformation()} : Read: octetCount {valueRead}, data: '{str}'");
            }

            return receivedBuffer;
        }
            
        // A zero or negative result is treated as failure.
        SslWrapper.shim_get_last_error(_czHandle, out var vpnDriverError);
        LogErrorMaybe(this.DebugInformation() + ": Read failed: '" + vpnDriverError.ToLogString() + "'");
            
        Dispose();
        throw new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
    }

    public Task<byte[]> ReadAsync()
    {
        throw new NotSupportedException();
    }

    private string DebugInformation()
    {
        var thread = Thread.CurrentThread;
        return $"{_debugName} {this.PrintAddress()} H{_czHandle} [[{thread.ManagedThreadId}]]";
    }

    public void Dispose()
    {
        // The lock lets a failing Send or Read race with an outside Dispose without disconnecting
        // the same handle twice.
        lock (_disposeLock)
        {
            if (_czHandle != 0)
            {
                Log.Debug(this.DebugInformation() + " : Dispose " + _debugName);
                SslWrapper.shim_disconnect(_czHandle);
                _czHandle = 0;
            }
        }
    }
        
    private string PrintAddress()
    {
        var str = "";
        if (_url != null)
        {
            str += " (" + _url.Host + ":" + _url.Port + ")";
        }

        return str;
    }

    private void LogErrorMaybe(string error)
    {
        // Failures more than 10 seconds after connecting log at Debug, earlier ones at Info. For
        // example, a read failing 15 seconds after connecting is logged at Debug, and one failing
        // after 3 seconds at Info.
        if (_connectionTime < DateTime.Now.Subtract(new TimeSpan(0, 0, 0, 10)))
        {
            // this is expected, for example after socket is idle for a while and VPN is disconnected
            Log.Debug(error);
        }
        else
        {
            Log.Info(error);
        }
    }
}
