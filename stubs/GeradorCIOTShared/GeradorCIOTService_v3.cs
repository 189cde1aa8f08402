// Stand-in for the CIOT issuer's GeradorCIOTShared.dll, which no registry serves. The real library
// asks the issuer's web service to reserve a CIOT; this one computes a 12-digit number locally from
// the CPF/CNPJ and the time of the call, and refuses a CPF/CNPJ with a non-digit as the service does.
using System;

namespace GeradorCIOTShared
{
    public class GeradorCIOTService_v3
    {
        public string GerarCIOT(string cpfCnpj)
        {
            foreach (char c in cpfCnpj)
            {
                if (c < '0' || c > '9')
                    throw new ArgumentException("CPF/CNPJ deve conter apenas digitos: " + cpfCnpj, "cpfCnpj");
            }

            ulong hash = (ulong)DateTime.UtcNow.Ticks;
            foreach (char c in cpfCnpj)
                hash = hash * 31 + (ulong)(c - '0');
            return (hash % 1000000000000UL).ToString("D12");
        }
    }
}
