/*
 * Holds the license server connection settings: the endpoint, the public keys accepted from it and
 * the request timeout. Default() returns an instance with every property at its initializer value.
 * Because all properties are init-only, callers can override any of them with an object
 * initializer.
 */
using System;
using System.Collections.Generic;

namespace AlreDex.Desktop.Services
{
    public sealed class LicenseServerConfig
    {
        /// <summary>
        /// Same text as ProductionEndpoint, written out here rather than referencing the constant.
        /// </summary>
        public string Endpoint { get; init; } = "https://license.vendor.example/backend/api.php";

        /// <summary>
        /// Pinned API public keys (PEM format, SPKI / X.509 SubjectPublicKeyInfo).
        /// </summary>
        public IReadOnlyList<string> TrustedPublicKeysPem { get; init; } = new[]
        {
            ProductionPublicKeyPem
        };

        public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(15);

        public const string ProductionEndpoint = "https://license.vendor.example/backend/api.php";
        /// <summary>
        /// One string with \n separating the header, the base64 lines and the footer, in PEM
        /// layout.
        /// </summary>
        public const string ProductionPublicKeyPem =
            "-----BEGIN PUBLIC KEY-----\n" +
            "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA0PEctT5nkTu0EstI4oHg\n" +
            "nQoLEQHTuBjNic6CFbxz83hnmnCGd6iSNGBUl+MQn0fwybsEqe/bXM9vyY0AILyZ\n" +
            "Ytym++AZUVkqoHfmhgjYNhlENtVAk9gNECTEeecZifPTPUulldBkIr4rFJbg33On\n" +
            "BItlahAJARSC1BGabo3AiTDc7lpims12W+bZDHYq1TL33i9bkG3fCztd68/I5uy/\n" +
            "3nHrUmakcW18L3GdOwlk6rlQRR9aiF9TUAMpgqDtZaeLvLTc93Yqfue0tM+Rk1Yq\n" +
            "ZxgwV69zeCOEDlH0sPeR7VCh/JlH1QoZek9HCFj6VqNMVk2XLIQcc+Woc2wEKMg2\n" +
            "pj3yKop9Gls1rYazdwlRY6txmvUv8IHNGTzvMC8V02umn6HOx2c+9O5Y1XrnYg/N\n" +
            "cyFIB2jVNDEK/xlJb2OdBFm8ZlQ/X7q2eYmRqfJobR08HaA71cK1adK3bfrpoXs4\n" +
            "iXNgt3V9aLbSXyj38LZaEss0qyvmekN7E25A2wq32rETAgMBAAE=\n" +
            "-----END PUBLIC KEY-----";

        public static LicenseServerConfig Default() => new();
    }
}
