/*
 * Keeps one remembered email and password pair in the Windows Credential Manager as a generic
 * credential whose target name is fixed at construction, calling advapi32 through P/Invoke. Cargar
 * reads the native record, copies the secret into managed memory and releases the buffer with
 * CredFree. Guardar copies the password into unmanaged memory for CredWrite and frees it
 * afterward. A missing credential counts as nothing stored; any other Win32 error becomes a
 * Win32Exception. Off Windows, reading and deleting do nothing, while saving throws.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace MelviVia.Cliente.Entrada;

/// <summary>
/// Credenciales recordadas en el Administrador de credenciales de Windows (advapi32), como credencial
/// genérica del usuario con el destino dado. Fuera de Windows no hay almacén: no está disponible.
/// </summary>
internal sealed class AlmacenCredencialesWindows : IAlmacenCredencialesEntrada
{
    private const uint TipoGenerica = 1;          // CRED_TYPE_GENERIC
    private const uint PersistirEnEquipo = 2;     // CRED_PERSIST_LOCAL_MACHINE
    private const int ErrorNoEncontrada = 1168;   // ERROR_NOT_FOUND

    private readonly string _destino;

    internal AlmacenCredencialesWindows(string destino)
    {
        _destino = destino;
    }

    public bool Disponible => OperatingSystem.IsWindows();

    public CredencialesRecordadas? Cargar()
    {
        if (!Disponible) return null;
        // Flags are 0. The error code is only meaningful because the import sets SetLastError =
        // true.
        if (!CredRead(_destino, TipoGenerica, 0, out IntPtr puntero))
        {
            int error = Marshal.GetLastWin32Error();
            // Nothing stored for this target is a normal case, so it returns null instead of
            // throwing.
            if (error == ErrorNoEncontrada) return null;
            throw new Win32Exception(error);
        }
        try
        {
            Credencial credencial = Marshal.PtrToStructure<Credencial>(puntero);
            // CredentialBlobSize is in bytes. The password is stored as UTF-16, so a 5-character
            // password occupies 10 bytes.
            byte[] secreto = new byte[credencial.CredentialBlobSize];
            Marshal.Copy(credencial.CredentialBlob, secreto, 0, secreto.Length);
            return new CredencialesRecordadas(credencial.UserName, Encoding.Unicode.GetString(secreto));
        }
        finally
        {
            // The buffer from CredRead must go back through CredFree even if marshaling or copying
            // throws.
            CredFree(puntero);
        }
    }

    public void Guardar(CredencialesRecordadas credenciales)
    {
        if (!Disponible) throw new PlatformNotSupportedException("el almacén de credenciales sólo existe en Windows.");
        // The password is encoded as UTF-16 here so that Cargar's Encoding.Unicode decoding gives
        // back the same string.
        byte[] secreto = Encoding.Unicode.GetBytes(credenciales.Contrasena);
        IntPtr bloque = Marshal.AllocHGlobal(secreto.Length);
        try
        {
            Marshal.Copy(secreto, 0, bloque, secreto.Length);
            var credencial = new Credencial
            {
                Type = TipoGenerica,
                TargetName = _destino,
                CredentialBlobSize = (uint)secreto.Length,
                CredentialBlob = bloque,
                Persist = PersistirEnEquipo,
                UserName = credenciales.Correo,
            };
            if (!CredWrite(ref credencial, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            // The unmanaged copy of the password is released whether or not CredWrite succeeded.
            Marshal.FreeHGlobal(bloque);
        }
    }

    public void Borrar()
    {
        if (!Disponible) return;
        if (!CredDelete(_destino, TipoGenerica, 0))
        {
            int error = Marshal.GetLastWin32Error();
            // Deleting a credential that does not exist is treated as success.
            if (error != ErrorNoEncontrada) throw new Win32Exception(error);
        }
    }

    public bool BorrarSiCoincide(CredencialesRecordadas esperadas)
    {
        // Record equality compares both email and password, so the stored pair is deleted only if
        // it matches exactly. An error thrown by Cargar propagates to the caller.
        if (Cargar() != esperadas) return false;
        Borrar();
        return true;
    }

    /// <summary>CREDENTIALW de wincred.h.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credencial
    {
        /// <summary>
        /// These fields are marshaled sequentially, so their order and types must match the native
        /// CREDENTIALW layout.
        /// </summary>
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string destino, uint tipo, uint banderas, out IntPtr credencial);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credencial credencial, uint banderas);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string destino, uint tipo, uint banderas);

    /// <summary>
    /// CredFree reports no error, so SetLastError is not needed on this import.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
