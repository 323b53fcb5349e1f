namespace MelviVia.Cliente.Red;

/// <summary>
/// Como termina un cierre de conexion: la fase, si se permite reconectar, el mensaje y el codigo de cierre.
/// </summary>
internal readonly record struct SecuelaCierre(
    FaseConexion Fase,
    bool ReconexionPermitida,
    bool ConservaCredenciales,
    bool CierraPeer,
    string ClaveEstado,
    string Diagnostico,
    int CodigoCierre,
    string RazonCierre,
    bool EsFinal,
    double EsperaReconexion = 0);
