// Stand-in for the HMWMC Remote signaling server, which is not part of this repository.
// Start: dotnet run --project stubs/SignalingServer -- --urls http://localhost:5080
using HMWMC.Remote.SignalingServer;

SignalingHub.Build(args).Run();
