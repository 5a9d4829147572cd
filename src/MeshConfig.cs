using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlveNex;

/// <summary>
/// Configuració de l'agent: el fitxer meshagent.msh que genera el servidor MeshCentral,
/// incrustat com a recurs (una línia clau=valor per paràmetre).
/// </summary>
public class MeshConfig
{
    public string MeshServer { get; private init; } = "";
    public string MeshId { get; private init; } = "";
    private string _serverId = "";

    public static MeshConfig LoadEmbedded()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var resName = asm.GetManifestResourceNames().First(n => n.EndsWith("meshagent.msh"));
        using var reader = new StreamReader(asm.GetManifestResourceStream(resName)!);
        var values = new Dictionary<string, string>();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            int eq = line.IndexOf('=');
            if (eq > 0) values[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        return new MeshConfig
        {
            MeshServer = values["MeshServer"],
            MeshId     = values["MeshID"],
            _serverId  = values["ServerID"],
        };
    }

    // ServerID: SHA-384 del certificat de l'agent del servidor (48 bytes en hex)
    public byte[] ServerIdBytes() => Convert.FromHexString(_serverId);

    // MeshID: "0x" + 48 bytes en hex
    public byte[] MeshIdBytes() => Convert.FromHexString(MeshId.StartsWith("0x") ? MeshId[2..] : MeshId);
}
