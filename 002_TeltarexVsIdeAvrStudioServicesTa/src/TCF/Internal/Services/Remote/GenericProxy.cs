/*
 * Wraps a channel and a caller-chosen service name as an IService, returning both exactly as given
 * at construction without any remote call.
 */
namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Internal.Services.Remote {
    using Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol;

    public class GenericProxy : IService {
        IChannel channel;
        string name;

        public GenericProxy(IChannel channel, string name) {
            this.channel = channel;
            this.name = name;
        }


        public string GetName() {
            return name;
        }

        public IChannel GetChannel() {
            return channel;
        }
    }
}
