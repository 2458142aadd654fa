/*
 * Lists the commands a gateway reports and, unless the third argument is "list", runs the one with
 * that name. The gateway type comes from args[1] and the country from a country= setting,
 * defaulting to "HR". The command list is printed as JSON. A device configuration is then built
 * from an optional tcp:HOST:PORT argument, and every other Key=Value setting is sent as a string
 * custom configuration. Only Success and ErrorMessage of the response are printed.
 */
using System;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;

// A gateway's own commands (GetCommandList/ExecuteCommand), which the COM adapter does not offer: through the gateway the factory creates.
//   PosExample command <type> <list|CommandName> [tcp:HOST:PORT] [Key=Value ...]
static class Commands
{
    public static int Run(string[] args)
    {
        var settings = Program.Settings(args);
        var gateway = new PaymentGatewayFactory().CreatePaymentGateway((PaymentGatewayType)Enum.Parse(typeof(PaymentGatewayType), args[1], true), settings.TryGetValue("country", out var c) ? c : "HR");
        gateway.Logger = (level, message, data, exception) => Console.WriteLine($"log {level}: {message} {exception?.Message}");
        var commands = gateway.GetCommandList();
        Console.WriteLine("commands: " + JsonConvert.SerializeObject(commands));
        // With "list" the run ends here, before any device configuration is built or a command is
        // sent.
        if (args[2] == "list") return 0;
        var device = args.Skip(3).FirstOrDefault(a => a.StartsWith("tcp:"))?.Split(':');
        var configuration = new PaymentGatewayDeviceConfiguration { DeviceId = "1", TerminalId = 1, InterfaceType = PaymentGatewayInterfaceType.Tcp, TcpConfiguration = device == null ? null : new DeviceTcpConfiguration(device[1], int.Parse(device[2])) };
        var configs = settings.Where(s => s.Key != "country").Select(s => new PosCustomConfiguration { Name = s.Key, StringValue = s.Value }).ToArray();
        // Single throws unless exactly one reported command has the given name; the command's Code
        // is sent, not its name.
        var response = gateway.ExecuteCommand(new ExecuteCommandRequest(configuration, configs, commands.Single(x => x.Name == args[2]).Code, null));
        Console.WriteLine("response: " + JsonConvert.SerializeObject(new { response.Success, response.ErrorMessage }));
        return 0;
    }
}
