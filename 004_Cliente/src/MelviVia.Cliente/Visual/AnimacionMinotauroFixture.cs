/*
 * Plays a scripted offline animation of one creature through the client's normal message applier
 * and saves every rendered frame to disk. The constructor checks the sprite sheet and output
 * folder, clears the other entities, and builds a timeline of server messages for each direction
 * (Sur, Este, Norte, Oeste): appear, walk three tiles, attack or telegraphed special, then die.
 * Actualizar must be called each frame to fire events that are due and to set the current phase
 * and direction. Capturar writes that phase and direction next to each PNG after the frame is
 * drawn. Both wait for a start time 2000 ms after construction.
 */
using Godot;
using MelviVia.Cliente.Arte;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Protocolo;
namespace MelviVia.Cliente.Visual;
internal sealed class AnimacionMinotauroFixture : IDisposable {
    private readonly ConexionServidor _conexion;
    private readonly Viewport _viewport;
    private readonly SceneTree _tree;
    private readonly string _salida;
    private readonly StreamWriter _registro;
    private readonly ulong _inicio;
    private readonly ulong _fin;
    private ulong _ultimaCaptura;
    private int _frame;
    private string _fase="preparacion";
    private Direccion _direccion;
    /// <summary>
    /// Each event holds an offset in ms from _inicio. Events are queued in non-decreasing order,
    /// and Actualizar relies on this because it only looks at the head of the queue.
    /// </summary>
    private readonly Queue<(ulong T,string Fase,Direccion D,Action Accion)> _eventos=new();
    private bool _terminado;
    public AnimacionMinotauroFixture(ConexionServidor conexion,Viewport viewport,SceneTree tree,string salida,HojaSprites hoja,FormaCriatura forma=FormaCriatura.Minotauro){
        if(!Path.IsPathFullyQualified(salida))throw new ArgumentException("La captura animada requiere una ruta absoluta.");
        if(Directory.Exists(salida)&&Directory.EnumerateFileSystemEntries(salida).Any())throw new ArgumentException("La carpeta de captura animada debe estar vacía.");
        // Only the states this form's timeline uses are checked. Junco needs walking and dodging,
        // forms with an animated special need walking and Especial, and the rest need only idle,
        // attack and death. Each state needs at least two frames and a positive frame time.
        var requeridos=forma==FormaCriatura.AcechadorJunco?new[]{EstadoAnimacion.Quieto,EstadoAnimacion.Andando,EstadoAnimacion.Atacando,EstadoAnimacion.Esquivando,EstadoAnimacion.Muriendo}:
            SecuenciaAnimacion.TieneEspecialAnimado(forma)?
            new[]{EstadoAnimacion.Quieto,EstadoAnimacion.Atacando,EstadoAnimacion.Andando,EstadoAnimacion.Especial,EstadoAnimacion.Muriendo}:
            new[]{EstadoAnimacion.Quieto,EstadoAnimacion.Atacando,EstadoAnimacion.Muriendo};
        foreach(var estado in requeridos)if(!hoja.Estados.TryGetValue(estado,out var info)||info.Fotogramas<2||info.Ms<=0)throw new ArgumentException($"{forma} necesita una secuencia real de {estado}.");
        _conexion=conexion;_viewport=viewport;_tree=tree;_salida=salida;
        Directory.CreateDirectory(salida);
        _registro=new StreamWriter(Path.Combine(salida,"frames.csv"));
        _registro.WriteLine("frame,ms,direccion,fase");
        File.WriteAllText(Path.Combine(salida,"METODO.txt"),"Captura de Godot: tramas offline de movimiento, telegrafia, daño y muerte pasan por el aplicador normal del cliente, snapshot y renderer. No es combate servidor ni validación de balance. PNG sin transformación; frames.csv conserva tiempos reales. El personaje de referencia permanece en pantalla. En Junco, el golpe no envía daño para comprobar que una estocada fallida también se anima.\n");
        // Removes every entity the connection already knows, so only the test creature and the
        // player are drawn.
        foreach(var id in conexion.Otras.Keys.ToArray())Aplicar(new TramaEntidadDesaparece(id));
        _inicio=Time.GetTicksMsec()+2000;
        ulong t=0;const ulong paso=500;
        var centro=conexion.MiPosicion;
        var ataque=hoja.Estados[EstadoAnimacion.Atacando];
        var muerte=hoja.Estados[EstadoAnimacion.Muriendo];
        foreach(var dir in new[]{Direccion.Sur,Direccion.Este,Direccion.Norte,Direccion.Oeste}){
            var delta=new Posicion(0,0).Desplazar(dir);
            // The creature spawns four tiles behind the player along dir. With centro (10,10) and
            // delta (0,1) it spawns at (10,6), and the three steps land on (10,7), (10,8) and
            // (10,9), next to the player.
            var inicio=new Posicion(centro.X-delta.X*4,centro.Y-delta.Y*4,centro.Piso);
            Agregar(t,"quieto",dir,()=>Aplicar(new TramaEntidadAparece(new(-9_000_001,forma switch{FormaCriatura.AcechadorJunco=>"criatura.junco_explorador.nombre",FormaCriatura.EscorpionAmbar=>"criatura.escorpion_ambar_joven.nombre",FormaCriatura.GuardianEscarcha=>"criatura.guardian_escarcha_fragmentado.nombre",FormaCriatura.MiconidoEsporoso=>"criatura.miconido_esporoso_brote.nombre",FormaCriatura.ArpiaVendaval=>"criatura.arpia_vendaval_joven.nombre",FormaCriatura.JabaliPedernal=>"criatura.jabali_pedernal_joven.nombre",_=>"criatura.minotauro_albor_novato.nombre"},inicio,dir,40,40,true,forma,null))));
            t+=paso;
            // Steps are spaced by the form's visual step duration, and each lambda captures its
            // own destino.
            for(int i=1;i<=3;i++){var destino=new Posicion(inicio.X+delta.X*i,inicio.Y+delta.Y*i,centro.Piso);Agregar(t,"andando",dir,()=>Aplicar(new TramaEntidadSeMueve(-9_000_001,destino.X,destino.Y,dir)));t+=(ulong)SecuenciaAnimacion.DuracionPasoVisual(forma,false);}
            t+=350;
            if(forma==FormaCriatura.AcechadorJunco){
                // Cadena Palo: telegrafía, estocada y retirada se validan en offline sin
                // introducir daño arbitrario en el fixture de captura.
                var junto=new Posicion(centro.X-delta.X,centro.Y-delta.Y,centro.Piso);
                // Plazo runs when the event fires, not at construction, so the warning expires 700
                // ms after it is shown.
                Agregar(t,"preparando",dir,()=>Aplicar(new TramaTelegrafiaAnunciada(-9_000_001,FormaTelegrafia.Linea,IntencionColor.Neutro,junto.X,junto.Y,dir,1,700,Plazo(700))));
                // The empty action only changes the phase label, so the Junco lunge is recorded
                // without any damage message.
                t+=700;Agregar(t,"atacando",dir,()=>{});
                t+=350;
                var retiro=new Posicion(junto.X-delta.X,junto.Y-delta.Y,centro.Piso);
                Agregar(t,"esquivando",dir,()=>Aplicar(new TramaEntidadSeMueve(-9_000_001,retiro.X,retiro.Y,dir)));
                t+=650;
            }else{
                var tipo=forma is FormaCriatura.GuardianEscarcha or FormaCriatura.MiconidoEsporoso?TipoDano.Espiritu:forma==FormaCriatura.JabaliPedernal?TipoDano.Contundencia:TipoDano.Corte;
                // A zero-amount damage message from the creature to the player's id drives the
                // attack here. The damage type is Espiritu for Guardian and Miconido, Contundencia
                // for Jabali, and Corte otherwise.
                Agregar(t,"atacando",dir,()=>Aplicar(new TramaDanoAplicado(-9_000_001,conexion.MiId,0,Afinidad.Normal,tipo)));
                t+=SecuenciaAnimacion.Duracion(ataque.Fotogramas,ataque.Ms)+350;
                if(SecuenciaAnimacion.TieneEspecialAnimado(forma)){
                    var junto=new Posicion(centro.X-delta.X,centro.Y-delta.Y,centro.Piso);
                    bool avance=SecuenciaAnimacion.TieneAvanceEspecial(forma);
                    int distancia=forma==FormaCriatura.JabaliPedernal?3:2;
                    if(avance){
                        // Advancing forms first move to a tile one step sideways and distancia
                        // tiles back. With centro (10,10), delta (0,1) and distancia 2 that tile
                        // is (9,8), and the later charge of distancia tiles ends at (9,10), beside
                        // the player.
                        junto=new Posicion(centro.X-delta.X*distancia-delta.Y,centro.Y-delta.Y*distancia+delta.X,centro.Piso);var avanceSalida=junto;
                        Agregar(t,"colocacion",dir,()=>Aplicar(new TramaEntidadSeMueve(-9_000_001,avanceSalida.X,avanceSalida.Y,dir)));
                        t+=(ulong)SecuenciaAnimacion.DuracionPasoVisual(forma,false)+350;
                    }
                    int preparacionMs=forma is FormaCriatura.GuardianEscarcha or FormaCriatura.JabaliPedernal?1200:forma==FormaCriatura.MiconidoEsporoso?1100:900;
                    // The telegraph is a circle of size 1 for Miconido, a line of 3 for Guardian,
                    // and otherwise a line of distancia tiles. Its duration equals the wait before
                    // the special event; advancing forms wait an extra 50 ms.
                    Agregar(t,"preparando",dir,()=>Aplicar(new TramaTelegrafiaAnunciada(-9_000_001,forma==FormaCriatura.MiconidoEsporoso?FormaTelegrafia.Circulo:FormaTelegrafia.Linea,IntencionColor.Neutro,junto.X,junto.Y,dir,forma==FormaCriatura.GuardianEscarcha?3:forma==FormaCriatura.MiconidoEsporoso?1:distancia,preparacionMs,Plazo(preparacionMs))));
                    t+=(ulong)(preparacionMs+(avance?50:0));
                    Agregar(t,"especial",dir,()=>{
                        if(!avance)return;
                        var tras=new Posicion(junto.X+delta.X*distancia,junto.Y+delta.Y*distancia,centro.Piso);
                        Aplicar(new TramaEntidadSeMueve(-9_000_001,tras.X,tras.Y,dir));
                        var vista=_conexion.Otras[-9_000_001];
                        // After the charge, the creature's view must sit on the target tile, still
                        // have a preparation start, face dir and have an active visual movement.
                        // If not, the exception escapes from Actualizar.
                        if(vista.Posicion!=tras||vista.PreparacionDesdeMs==0||vista.Orientacion!=dir||!vista.MovimientoVisual.EstaActivo(Time.GetTicksMsec()))
                            throw new InvalidOperationException("El avance autoritativo no conservó la animación especial.");
                    });
                    var especial=hoja.Estados[EstadoAnimacion.Especial];
                    t+=SecuenciaAnimacion.Duracion(especial.Fotogramas,especial.Ms)+350;
                }
            }
            Agregar(t,"muriendo",dir,()=>Aplicar(new TramaEntidadMuere(-9_000_001)));
            t+=SecuenciaAnimacion.Duracion(muerte.Fotogramas,muerte.Ms)+500;
        }
        _fin=t;
        // Capture runs after every rendered frame, and only Dispose removes this subscription.
        RenderingServer.FramePostDraw+=Capturar;
    }
    private void Agregar(ulong tiempo,string fase,Direccion direccion,Action accion)=>_eventos.Enqueue((tiempo,fase,direccion,accion));
    private void Aplicar(TramaDelServidor trama)=>((IAplicadorMensajes)_conexion).Aplicar(trama);
    // El aviso vence en el reloj local: sin red, el reloj del servidor estimado es el mismo.
    private static PlazoServidor Plazo(int ms){var ahora=(long)Time.GetTicksMsec();return new(ahora,ahora+ms);}
    /// <summary>
    /// The owner calls this every frame. No event runs before _inicio or after Dispose.
    /// </summary>
    public void Actualizar(){
        var ahora=Time.GetTicksMsec();
        if(_terminado||ahora<_inicio)return;
        // One call can fire several events after a slow frame. The last one sets the phase and
        // direction that later rows record.
        while(_eventos.TryPeek(out var evento)&&ahora-_inicio>=evento.T){
            _eventos.Dequeue();_fase=evento.Fase;_direccion=evento.D;evento.Accion();
        }
    }
    private void Capturar(){
        var ahora=Time.GetTicksMsec();
        // Frames are saved at most every 83 ms, about 12 per second. _ultimaCaptura starts at 0,
        // so the first frame at or after _inicio is always captured.
        if(_terminado||ahora<_inicio||ahora-_ultimaCaptura<83)return;
        _ultimaCaptura=ahora;
        try{
            using var imagen=_viewport.GetTexture().GetImage();
            var archivo=$"frame-{_frame:D5}.png";
            if(imagen.SavePng(Path.Combine(_salida,archivo))!=Error.Ok)throw new IOException("No se pudo guardar "+archivo);
            // Rows record the zero-padded file name (frame-00042.png for the 43rd capture) and the
            // real elapsed ms, so gaps from slow frames stay visible.
            _registro.WriteLine($"{archivo},{ahora-_inicio},{_direccion},{_fase}");_frame++;
            // The frame that reaches _fin is still saved before the tree quits with code 0. Any
            // failure while saving logs the error and quits with code 1.
            if(ahora-_inicio>=_fin){GD.Print($"animacion_minotauro_capturada={_salida} frames={_frame}");Dispose();_tree.Quit(0);}
        }catch(Exception e){GD.PushError(e.ToString());Dispose();_tree.Quit(1);}
    }
    /// <summary>
    /// Safe to call more than once: the flag makes later Actualizar and Capturar calls return early
    /// and keeps the writer from being disposed twice.
    /// </summary>
    public void Dispose(){if(_terminado)return;_terminado=true;RenderingServer.FramePostDraw-=Capturar;_registro.Dispose();}
}
