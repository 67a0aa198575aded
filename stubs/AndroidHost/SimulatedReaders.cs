// Stands in for the site's Bluetooth readers, which are devices: each one advertises its site and
// serial numbers, serves its door and site labels and answers the app's CoAP requests (register,
// registered, open) from what it holds, as set up in the readers file (--readers, a sample beside
// this file). The phone moves relative to a reader with `near <reader> <dBm>` and `away <reader>`.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Com.AugustCellars.CoAP;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Simulation;

namespace AndroidHost
{
    public class SimulatedReaders
    {
        // The reader's service and characteristics, as the app's reader protocol names them.
        private static readonly Guid mService = new Guid("4b780001-7c3e-4d2a-9a51-1f0d2c6b5e01");
        private static readonly Guid mDoorLabel = new Guid("4b780002-7c3e-4d2a-9a51-1f0d2c6b5e01");
        private static readonly Guid mSiteLabel = new Guid("4b780003-7c3e-4d2a-9a51-1f0d2c6b5e01");
        private static readonly Guid mCoapWrite = new Guid("4b780004-7c3e-4d2a-9a51-1f0d2c6b5e01");
        private static readonly Guid mCoapNotify = new Guid("4b780005-7c3e-4d2a-9a51-1f0d2c6b5e01");

        private readonly Dictionary<string, Reader> mReaders = new Dictionary<string, Reader>();

        public SimulatedReaders(string aFile)
        {
            if (aFile == null)
                return;
            foreach (Reader lReader in JsonSerializer.Deserialize<List<Reader>>(File.ReadAllText(aFile)))
            {
                lReader.Build();
                mReaders[lReader.Name] = lReader;
                if (lReader.InRange)
                    Adapter.AddDevice(lReader.Device);
            }
        }

        private static SimulatedAdapter Adapter
        {
            get { return ((SimulatedBluetoothLE)CrossBluetoothLE.Current).Adapter; }
        }

        public void Near(string aName, int aRssi)
        {
            Reader lReader = mReaders[aName];
            lReader.Device.Rssi = aRssi;
            if (!Adapter.DevicesInRange.Contains(lReader.Device))
                Adapter.AddDevice(lReader.Device);
        }

        public void Away(string aName)
        {
            Adapter.RemoveDevice(mReaders[aName].Device);
        }

        public class Reader
        {
            private byte[] mReply = new byte[0];
            private byte[] mRegistrationKey;

            public string Name { get; set; }
            public Guid DeviceId { get; set; }
            public int Rssi { get; set; } = -60;
            public bool InRange { get; set; } = true;
            public string Site { get; set; }
            public string Module { get; set; }
            public byte ObjectId { get; set; }
            // The side of the door the reader is on: 0 side A, 1 side B (a door may have a reader on each side).
            public byte DoorSide { get; set; }
            public ushort ObjectType { get; set; } = 4;
            public string ReaderSerial { get; set; }
            public string Door { get; set; }
            public string SiteLabel { get; set; }
            public string Partition { get; set; }
            public uint Sequence { get; set; }
            public string RegistrationCode { get; set; }
            public string MasterKey { get; set; }
            public string Token { get; set; }
            public int Licences { get; set; }
            // The time (ms) the reader takes to work the lock before it answers an opening.
            public int OpenTime { get; set; } = 800;
            public int Openings { get; private set; }

            public SimulatedDevice Device { get; private set; }

            public void Build()
            {
                string lName = "K1" + "00" + Site + ReaderSerial;
                AdvertisementRecord[] lRecords =
                {
                    new AdvertisementRecord(AdvertisementRecordType.CompleteLocalName, Encoding.UTF8.GetBytes(lName)),
                    new AdvertisementRecord(AdvertisementRecordType.IsConnectable, new byte[] { 1 }),
                };
                Device = new SimulatedDevice(DeviceId, lName, Rssi, lRecords, new[]
                {
                    new SimulatedService(mService,
                        new SimulatedCharacteristic(mDoorLabel, () => Bytes(Hex(ReaderSerial), Hex(Site), Encoding.UTF8.GetBytes(Door))),
                        new SimulatedCharacteristic(mSiteLabel, SiteLabelValue),
                        new SimulatedCharacteristic(mCoapWrite, null, Request),
                        new SimulatedCharacteristic(mCoapNotify, () => mReply)),
                });
            }

            private byte[] SiteLabelValue()
            {
                byte[] lSequence = BitConverter.GetBytes(Sequence);
                Array.Reverse(lSequence);
                return Bytes(Hex(Module), new[] { (byte)(ObjectType >> 8), (byte)ObjectType, ObjectId, DoorSide }, lSequence,
                    Label(SiteLabel), Label(Partition));
            }

            // The request is answered on the notify characteristic, with its token and id; an
            // opening once the lock has been worked (OpenTime).
            private bool Request(byte[] aData)
            {
                Message lRequest = Message.Decode(aData);
                int lCode;
                string lText = Answer(lRequest.UriPath, lRequest.Payload ?? new byte[0], out lCode);
                Message lReply = new Message(MessageType.ACK, lCode) { ID = lRequest.ID, Token = lRequest.Token, Payload = Encoding.UTF8.GetBytes(lText) };
                byte[] lEncoded = lReply.Encode();
                if (lRequest.UriPath == "open")
                    Task.Delay(OpenTime).ContinueWith(t => mReply = lEncoded);
                else
                    mReply = lEncoded;
                return true;
            }

            private string Answer(string aPath, byte[] aPayload, out int aCode)
            {
                aCode = (int)StatusCode.Changed;
                switch (aPath)
                {
                    case "register":
                        byte[] lKey = SHA256.HashData(Hex(RegistrationCode));
                        byte[] lSigned = aPayload.Take(20).ToArray();
                        if (aPayload.Length != 52 || !lSigned.Take(4).SequenceEqual(Hex(Site))
                            || !HMACSHA256.HashData(lKey, lSigned).SequenceEqual(aPayload.Skip(20)))
                        {
                            aCode = (int)StatusCode.BadRequest;
                            return "400 registration code refused";
                        }
                        if (Licences <= 0)
                        {
                            aCode = (int)StatusCode.BadOption;
                            return "402 no licence available";
                        }
                        mRegistrationKey = lKey;
                        using (Aes lAes = Aes.Create())
                        {
                            lAes.Key = lKey;
                            byte[] lInit = Encoding.ASCII.GetBytes(Site + MasterKey + Token + "00000000");
                            byte[] lCipher = lAes.EncryptCbc(lInit, aPayload.Skip(4).Take(16).ToArray());
                            return "cdviatriumcredential://command?init=" + Convert.ToHexString(lCipher);
                        }
                    case "registered":
                        if (mRegistrationKey == null || Encoding.ASCII.GetString(aPayload.Skip(16).ToArray()) != Token)
                        {
                            aCode = (int)StatusCode.BadRequest;
                            return "400";
                        }
                        mRegistrationKey = null;
                        Licences--;
                        return "200";
                    case "open":
                        byte[] lContent = aPayload.Take(aPayload.Length - 32).ToArray();
                        byte[] lSequence = BitConverter.GetBytes(Sequence);
                        if (aPayload.Length == 60 && lContent.Take(4).SequenceEqual(Hex(Site)) && lContent.Skip(4).Take(4).SequenceEqual(Hex(ReaderSerial))
                            && lContent.Skip(8).Take(4).SequenceEqual(lSequence) && Encoding.ASCII.GetString(lContent.Skip(12).ToArray()) == Token
                            && HMACSHA256.HashData(Hex(MasterKey), lContent).SequenceEqual(aPayload.Skip(28)))
                        {
                            Openings++;
                            Sequence++;
                            Console.WriteLine("Reader {0}: door \"{1}\" opened", Name, Door);
                            return "200";
                        }
                        aCode = (int)StatusCode.Forbidden;
                        Console.WriteLine("Reader {0}: access refused", Name);
                        return "403";
                    default:
                        aCode = (int)StatusCode.NotFound;
                        return "404";
                }
            }

            private static byte[] Label(string aText)
            {
                byte[] lText = Encoding.UTF8.GetBytes(aText ?? "");
                return Bytes(new[] { (byte)lText.Length }, lText);
            }

            private static byte[] Hex(string aHex)
            {
                return Convert.FromHexString(aHex);
            }

            private static byte[] Bytes(params byte[][] aParts)
            {
                return aParts.SelectMany(p => p).ToArray();
            }
        }
    }
}
