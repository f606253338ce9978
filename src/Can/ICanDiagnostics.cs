/*
 * Health snapshot and traffic sampling, provided by both transports.
 */
namespace ZalroDor.Can;

public interface ICanDiagnostics
{
    CanHealth Health { get; }
    TrafficSample SampleTraffic();
}
