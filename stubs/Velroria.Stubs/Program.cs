// The stand-ins for the services Velroria talks to, in one program (see README):
// the Velroria server, Apple's App Store Connect API, usbmuxd with a device, and go-ios.
using Velroria.Stubs;

var app = StubServer.Build(args);
await app.RunAsync();
