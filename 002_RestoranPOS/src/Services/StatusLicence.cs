/*
 * Lists four license status values, declared from Ok through IsteklaTvrdo.
 */
using RestoranPOS.Models;

namespace RestoranPOS.Services;

public enum StatusLicence
{
    Ok,
    UskoroIstice,
    IsteklaMeko,
    IsteklaTvrdo
}
