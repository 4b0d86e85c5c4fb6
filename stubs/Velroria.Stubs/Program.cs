// The stand-ins for the services Velroria talks to, in one program (see README):
// the Velroria server, Apple's App Store Connect API, usbmuxd with a device, and go-ios.
using Velroria.Stubs;

if (args is ["ios", ..]) return IosStandIn.Run(args[1..], Console.Out, Console.Error);

var app = StubServer.Build(args);
using var usbmuxd = UsbMuxStandIn.Start(app.Configuration);
await app.RunAsync();
return 0;
