/*
 * Sends ICMP echo requests and turns their outcome into Russian text for display. Ping sends one
 * synchronous request and returns either the reply with an empty string, or null with the
 * exception text. GetErrorDescription maps a reply's status to a fixed message. Callers must check
 * for a null reply before asking for a description, because the status is read from the reply
 * without a null check.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Ixnetix.Tools {
    public class ToolsNetwork {
        /*
    * Communication check result interpretation
    */
        public static String GetErrorDescription(PingReply reply) {
            switch (reply.Status) {
                // Unknown is the enum's -1 value; statuses that have no case label below get the
                // default message.
                case IPStatus.Unknown:
                    return "Не удалось выполнить запрос проверки связи ICMP по неизвестной причине.";
                case IPStatus.Success:
                    return
                        "Запрос проверки связи ICMP выполнен успешно. Получен ответ за запрос проверки связи ICMP.";
                case IPStatus.DestinationNetworkUnreachable:
                    return
                        "Не удалось выполнить запрос проверки связи ICMP из-за недоступности сети, в которой находится конечный компьютер.";
                case IPStatus.DestinationHostUnreachable:
                    return
                        "Не удалось выполнить запрос проверки связи ICMP из-за недоступности конечного компьютера.";
                case IPStatus.DestinationProtocolUnreachable:
                    // IPStatus.DestinationProhibited has the same numeric value as
                    // DestinationProtocolUnreachable, so the address family of the replying host
                    // decides which meaning applies. IPv4 gets the protocol message, and anything
                    // else gets the ICMPv6 prohibition message. The ! operator only suppresses the
                    // nullable warning; a reply with a null Address would throw here.
                    if (reply.Address!.AddressFamily == AddressFamily.InterNetwork) {
                        return
                            "Не удалось выполнить запрос проверки связи ICMP из-за недоступности компьютера назначения, поскольку он не поддерживает протокол, по которому передается пакет.";
                    } else {
                        return
                            "Не удалось выполнить запрос проверки связи ICMPv6 из-за административного запрета связи с конечным компьютером.";
                    }

                case IPStatus.DestinationPortUnreachable:
                    return
                        "Не удалось выполнить запрос проверки связи ICMP из-за недоступности порта на конечном компьютере.";
                case IPStatus.NoResources:
                    return "Не удалось выполнить запрос проверки связи ICMP из-за нехватки сетевых ресурсов.";
                case IPStatus.BadOption: return "Не удалось выполнить запрос проверки связи ICMP из-за наличия недопустимого параметра.";
                case IPStatus.HardwareError: return "Не удалось выполнить запрос проверки связи ICMP из-за аппаратной ошибки.";
                case IPStatus.PacketTooBig: return "Не удалось выполнить запрос проверки связи ICMP из-за того, что размер пакета с запросом превышает MTU узла.";
                case IPStatus.TimedOut: return "Ответ на запрос проверки связи ICMP не был получен за отведенное время.";
                case IPStatus.BadRoute: return "Не удалось выполнить запрос проверки связи ICMP из-за отсутствия допустимого маршрута между компьютером-источником и конечным компьютером.";
                case IPStatus.TtlExpired: return "Не удалось выполнить запрос проверки связи ICMP из-за того, что срок жизни пакета стал равным нулю.";
                case IPStatus.TtlReassemblyTimeExceeded: return "Не удалось выполнить запрос проверки связи ICMP из-за того, что пакет был разбит на фрагменты, не все из которых были получены за отведенное время.";
                case IPStatus.ParameterProblem: return "Не удалось выполнить запрос проверки связи ICMP из-за проблем с заголовком пакета.";
                case IPStatus.SourceQuench: return "Не удалось выполнить запрос проверки связи ICMP из-за того, что пакет был удален.";
                case IPStatus.BadDestination: return "Сбой запроса проверки связи ICMP из-за того, что IP-адрес назначения не может получить запросы ICMP.";
                case IPStatus.DestinationUnreachable: return "Не удалось выполнить запрос проверки связи ICMP из-за недоступности компьютера назначения, точная причина неизвестна.";
                case IPStatus.TimeExceeded: return "Не удалось выполнить запрос проверки связи ICMP из-за того, что срок жизни пакета стал равным нулю, и он был удален маршрутизатором.";
                case IPStatus.BadHeader: return "Не удалось выполнить запрос проверки связи ICMP из-за недопустимого заголовка.";
                case IPStatus.UnrecognizedNextHeader: return "Не удалось выполнить запрос проверки связи ICMP из-за отсутствия распознаваемого значения в поле 'Next Header'.";
                case IPStatus.IcmpError: return "Не удалось выполнить запрос проверки связи ICMP из-за ошибки протокола ICMP.";
                case IPStatus.DestinationScopeMismatch: return "Не удалось выполнить запрос проверки связи ICMP из-за того, что адреса источника и назначения находятся в разных областях.";
                default:
                    return "Неизвестный статус.";
            }
        }

        /// <summary>
        /// The timeout is in milliseconds and defaults to five seconds; each call sends one echo
        /// request.
        /// </summary>
        public static (PingReply?, String) Ping(String host, int timeout = 5000) {
            // The using block disposes the Ping on both the success return and the exception
            // return.
            using (Ping pingSender = new Ping()) {
                try {
                    // A timeout does not throw: Send returns a reply whose Status is TimedOut, and
                    // GetErrorDescription describes it. Exceptions, such as those for a null host
                    // or an unresolvable name, are caught instead.
                    PingReply reply = pingSender.Send(host, timeout); // Timeout в мс
                    return (reply, "");
                } catch (Exception ex) {
                    // ToString gives the exception type, message and stack trace instead of only
                    // the message, so the returned text can be long.
                    return (null, ex.ToString());
                }
            }
        }
    }
}
