/*
 * Keeps one process-wide licence state that a caller sets with an owner name and a Base64 key, and
 * that other code checks before it does licensed work. SetLicenseKey passes both strings to one
 * shared LicenseValidator. Its Verify rejects empty values and rejects owners whose trailing
 * digits hash to an entry in the revoked list. It then checks the key as an RSA SHA-1 signature
 * over the owner's UTF-8 bytes, using the public key from this assembly's strong name. A
 * successful check records the combined owner and key length, which CheckLicense and
 * EnsureLicensed compare with the current strings, and Verify runs again on every 10000th
 * successful check. StampFile and DrawWatermark write repeated gray trial text onto an image file
 * and save it in the format its extension selects.
 */
using System;

namespace NReco.PdfRenderer {
    /// <summary>
    /// Static facade over one shared validator. Nothing in this class holds state of its own.
    /// </summary>
    public static class License {
        /// <summary>
        /// Throws whatever Verify throws: invalid key, unsupported owner, or a missing assembly
        /// key. SetKey stores the owner and key before verifying them, so a rejected pair still
        /// stays in the validator after the exception.
        /// </summary>
        public static void SetLicenseKey(string owner, string key)
        {
            Validator.SetKey(owner, key);
        }

        /// <summary>
        /// Returns null while no Verify call has reached the step that records a length. After that
        /// it either throws from CheckLicense or returns the stored owner and key.
        /// </summary>
        public static LicenseInfo GetLicense()
        {
            // CheckLicense counts this call as a successful check. Reading the licence can
            // therefore start the periodic re-verification and surface its exceptions.
            if (!Validator.CheckLicense()) return null;
            // GetState returns a copy of the struct. The two calls read the same values unless
            // SetKey runs on another thread between them.
            return new LicenseInfo(Validator.GetState().Owner2, Validator.GetState().Key2);
        }

        /// <summary>
        /// One instance shared by every caller in the application domain. Static readonly fixes
        /// only the reference; the state inside still changes through SetKey and Verify.
        /// </summary>
        internal static readonly LicenseValidator Validator = new LicenseValidator();

        /// <summary>
        /// Read-only snapshot of the stored owner and key, handed out by GetLicense. Callers cannot
        /// build one because the constructor is internal.
        /// </summary>
        public sealed class LicenseInfo
        {
            /// <summary>
            /// Backing fields for the two properties. The setters are private, so the values are
            /// fixed once the constructor has run.
            /// </summary>
            private string owner, key;

            public string Owner
            {
                get => owner;
                private set => owner = value;
            }

            public string Key
            {
                get => key;
                private set => key = value;
            }

            /// <summary>
            /// Stores the strings as given with no checks. GetLicense is its only caller in this
            /// code.
            /// </summary>
            internal LicenseInfo(string owner, string key)
            {
                Owner = owner;
                Key = key;
            }
        }

        /// <summary>
        /// Every rule for accepting a key lives in this class. The three stages of KeyLength are
        /// what CheckLicense reads: negative, owner length only, then owner plus key.
        /// </summary>
        internal sealed class LicenseValidator {
            /// <summary>
            /// Used for empty values, a rejected signature and a length mismatch alike, so callers
            /// cannot tell these cases apart by message text.
            /// </summary>
            private readonly string invalidKeyMessage = "Invalid license key";

            /// <summary>
            /// Thrown only when IsRevoked matches the digits at the end of the owner name.
            /// </summary>
            private readonly string unsupportedVersionMessage = "Specified license key cannot be used with this version of NReco.PdfRenderer";

            /// <summary>
            /// Uppercase hex SHA-1 digests. IsRevoked compares case-insensitively, so the case of
            /// an entry has no effect.
            /// </summary>
            private readonly string[] revokedKeyHashes = new string[]
            {
                    "5036F48A6F3BA0EA40C66ACCFD9175B03F796721",
                    "617AF620E357D740124D082094E8F6CCD14E9DA0",
                    "DE2244E11AB836743E1CB138F2C9EC7645DD5F51",
                    "89C8ABC1503FD92345A69D4286F400CCD023D4AF",
                    "5E8FD7276DDFB71E55CD1E05E58397D48CFEBFDF",
                    "E018B8718AC766B54E2EE1041AF3E3C8EF2BE41E",
                    "906F50FE2F6AFA5096E9CC4F26AE29E5259A6DCF",
                    "063C6604D403FBFEF88447E4E1DD3C8CC914FCBA",
                    "80D55FE7A8B1D925CC189D94190D0F2E5A4719CB",
                    "DDCE99E85D1E8CDE9C579D63D247D152EC6E6C9F",
                    "4FB434FF399A93FB71F924615C4567FCA3B3E45A",
                    "DE28DC2054B2B3485E14B75CE2A1E2CB403A3D56",
                    "FD85F7B6D4E0F1408B0CC573B6A63F57D4BF5D72",
                    "696351D63CE324396482840DBD76F7D90966A7BB",
                    "C2ADF526A37DC966B0BF373D05D61BA3C04F8A50",
                    "49837E714899CE1B68EF54FD1FCFB89B10D29978",
                    "9A8F01053347AFB3AFD6A8313EAA0B2A60C0FF41",
                    "536559F5103F40BCBE3ACA10C9AD009ED1694C21",
                    "13E9F7A29A03BB0A6864BB9B0C07994D172D54D7",
                    "F37DEE6144CE8087D811B8B68C31D379A954C034",
                    "8C1177B2151B45FB341568FEFB933427CD04B26C",
                    "F6F73B9499890A1D676ADDC7233BC887A7112E63",
                    "0AA54919A143A1F4E7470865E29CA17A57B459FD",
                    "DC40DF422F5106EAA36CE27D5148528FB30D6D97",
                    "B005C7F200EFAA43D2A96EC81F776F33A0C6FB46",
                    "CA68EE3A3E8CA0FFB3515A2FD701CD7376B0B747",
                    "542A958F6D374285633696EE39AC154C634E4A37",
                    "538EE7AF47B68419EA5EDB42068DD8ACD3C4B89F",
                    "3CF3492154612B149051743D3B3D89115C15CD4F",
                    "B01F4D01D5BCD5906091F4FEE4003BB4E364EC8B",
                    "76BBB268CB16951FD204B59CD3803CC4A46C4E32",
                    "7123723546255D9FE70DDDF267B8FFD3830543B5",
                    "F95F191C96BAFCC75D47330E52D6DDA563602132",
                    "34F69E232EDDF0C9567C479D5D03E167B56CBE3B",
                    "67E022A576743F0E89CADC2D3BF91F2362A7961D",
                    "9125A553577D072E6613D204C8B70FA3F0F31C9E",
                    "3EA8EA2FA5B2AC6C11913D6A53026FABE0FA1769",
                    "D5FB5692FA5F7F11A9287F2C9A1E0FC900DCFF62",
                    "28A645DD87A4A6B1138492FF82F4B60EEA719267",
                    "675408DF42B56151CE09D8ED67133B2D12C1CC24",
                    "82DB29F38E5A4F2DA2B2CE11E0DC0DC88440D4ED",
                    "F542F8011DC3AB44C0019D0256307F396034A9C5",
                    "A423271913F95FF93738372E26C34BDD83D635B7",
                    "7C80B061AB5B5060ACC99F87883BF629DFA4C828",
                    "E591B32FA175AD6F5B86F1DD00A75C207BCDD1DA",
                    "E949D08A2382CEABFE2902C660345C34E353C7A5",
                    "2F826FCE944EB307745ED50112B32CA848995318",
                    "EA3E517C66DE1B07D6E0DF3582C3A07E4898A238",
                    "10D652711E1C6F343C99E837E39EEFB36BCB513C",
                    "60FDC804B319C51535B02C5BFB8D6198D16A85DD",
                    "DF16D9B85F0323BEC6093BA72F101E5EABC6071D",
                    "557E9A8D9BC9730E451013FAF1B79109E098EFC1",
                    "120C32BA4A71725E316D86D0FDB67063F117B998",
                    "376762F3D4239EE11CF1365B81B4ABB1D6CA3F0C",
                    "A9C04F229F6D2A6A14C36CE1EFA98151B25734AB",
                    "F94121E71070B63BD3A9B7EB3A94D7F5DDDF3687",
                    "E8266FE4A979B0A790A327CCD8F11C814313CF25",
                    "8052FDC24EFFA7ABA956AEAE9379690AFBC69016",
                    "186AA1364DBB276FAAABE2B4B8D6EFEFC25498A3",
                    "E96C3E394E246E12E8F852959565017BB1C04193",
                    "4C2E92B69D447E05B4173D179036E2DEC96A06EF",
                    "DD4939D9EC08E018C08155A531C4E00BDCD94D06",
                    "B3F5A98406E565AA8BAB8797477899FDA189D82F",
                    "CA9DE6C414BB92E9D9D0F15DB5DCC529EC2DEEBD",
                    "6F17C4096DFDACE8933662B146412F8B11947CBE",
                    "F4FDF7B7FBCBBD46DDC2EA6DD27D03A4CD6D81E8",
                    "AF5956C21FDD73CCD133DDBEDA60668839408750",
                    "BC85D48C93B2DC764EDCD90B179289CBF52F54A3",
                    "007FA3CAEC2DA29F09C30078D1CDE6F6568554B9",
                    "08D965ECBC949FA14A85DBFAEA91627B12189F53",
                    "6E7969B25DDADACA00C64DAB8AA862CDD59DB7DE",
                    "08A037CDF9C8200BFC42F89019AFD1952F783AC8",
                    "E2C5825D3996FD0661BD7E0761E2015FD7FF7D5A",
                    "F48DCC6D4861EB4F6FCB0A87627942A20C4CD843",
                    "6C664EDB6933472F87A71528C9411884986DC589",
                    "2A16E432AA454EA46F0DDB065BA3F3BFCDCC2E6D",
                    "1B036A7A14BB6BA372CA6D8BCA1A5CC7E0341754",
                    "E3F1B69782B2C8C7C28EBD105E2CDEA523453150",
                    "2C31B2E236E490FC3CC9CC9913AC28A026107762",
                    "45D15EB54AD516992CD336CD34FA91CCBF5A790D",
                    "57248C558CF423F6C067515C4E240D909B849B1A",
                    "3718391399690232B864B6C38823AC73D318F5D6",
                    "B2C7EC0CADDE06F121A1378C485E156427F7B816",
                    "37AB3FD90BDFAE4805F7372F1B3F12547E5F813C",
                    "7431E88E73F1006449DF45B44F559C02B7D278AA",
                    "C47D647DD130BBD5F9A817E38C22EDCF75E0B8D9",
                    "B51370D832260A9604A1C4B046FB3F47E0812E14",
                    "A7A907326495CE11A5A41C421AD1D456B76D5E73",
                    "A5F5D841561776EB1AEBDEFC53BD40A9243B9287",
                    "F50CA7A5079CBE3FEC18853DE3E0DEF15CE0C853",
                    "5587776C259AE670D229686D006EEE5A1BF0884C",
                    "BBE043097711FA2147F8D4FC828B4C4E8E8CB740",
                    "3050B9B70A0E93F773CA86DF762221CA8172600E",
                    "24F34FA553FFD17B073A578EF45160AE37F32259",
                    "AA7BA46CEB5B8A1B8C4C5678510B783EAFF169B0",
                    "31ADB7D790D237C3D6B12AFBE2301FF5D1680DAB",
                    "78CDDAAABC1291935CFEF42F78DB8DC274E5552B",
                    "C34075BEECC19901005734AB4FDCDA4AC761F8EB",
                    "E7334E3CAF628C6090C0D9CC0B2927B8871AC10A",
                    "4C7033DB164ABA31FEEB15F33BA289467001BE51",
                    "7A25A71AB94603C99DA65110857B9765B685D5EC",
                    "81C0EA2CD98D3237A6528D0E8AECEAE5F3129691",
                    "48E49035D18AF91A673C3FFD0EA89D0546732BDE",
                    "F6A68428715BB3A67DDB9E74E625848CF3E4CB60",
                    "FA6DC3E86CD24AE04296A02E2C13E790CBA469B5",
                    "3E63ECF13517BB5A257F93F50D155DF346D6A490",
                    "BBB35191AAB3822C8A4ED4754BB8C9EA30C6DFD4",
                    "B3E10EAF7B845EFC3F0FE6EB57DB19A5B609D5EF",
                    "3FC3B5EBEB074898B010E94EAA56142821F783C7",
                    "98240B42CF65C2CBEA17AB2ED16AD0E458A5C17B",
                    "0B60F50BC42379ED4BF69501DB4DA7D85D0A77B2",
                    "DA0C43F1356C8CBD202BABE267D1620AB175CE1F",
                    "2B6E2932ED85F13B53B0336159D54FDC76F5F100",
                    "A6A5773F6D0BEFC52406D9938687AC1429C55ABF",
                    "23A3C3FA9E77AF0981F41DF6841346803BEEF6E7",
                    "772C2A787FF8D9D80A3675B89B2EA5E4F370769C",
                    "4EC25D48939182703C9ED1453FCF7250A015090A",
                    "AF82FFD66F7D9DF93AA581345BB94C2769459A0F",
                    "A69FB7EEE085E4219394709CEE7A9925C9252539",
                    "CC08CA7B35943BE1F89F544B5D42FA47F48C184E",
                    "0331099FE62C39E7E3ECB8FD0D2155AFD9064067",
                    "AEEAB132F0E98CF5F65558D18A3FC10CBA19A661",
                    "8133EF861D99BF01CAE8577133EF53C9E0FA2179",
                    "A256CDB29FA4728E336E28888AD86AEFA391143C",
                    "EEBA14E5C32F3AA00F8AE24C6D26C16A8965B81D",
                    "F66DC695769FE38AE9AAADC27681ABFEA7D2A63A",
                    "1C730DB9C03F554B9F257F4C10C30F7B85A739CD",
                    "BCDF8B02C71C5420B95D66177754D8C69C1B4C41",
                    "D77ABE6746C233E387E630482108618CCE2DFE87",
                    "BB91B82B654D47E78CF044FB666C37B2A72A0E2A",
                    "02C02F71559880E8C448D5755E4E824224742BE0",
                    "0CEF4788D5FFCDED61707518916C7B8C07A2BFE8",
                    "DDD017C3432B1B447B8530D4DA773AB24E529605",
                    "64D105B1A29D3593753595822BE269744784F494",
                    "CB9E2F002E0C66DD9CFEFE363B77D4FC2BE092A6",
                    "8F6A8DA8FD4092555A72791604E4ACD0C54F9D21",
                    "74DCECFB00F73F9A187B7630EB0B4D075D84B73D",
                    "5B91FA8259BDD3AED941BE592936A50E6B388955",
                    "2A7A24141FDDD846C7BBE82E873F205BE6C6B64D",
                    "97265D2CD37A77019DC9DC053CBB8F49B2EC39D7",
                    "1265475CFB453086E19EC44C36B0C81A2AEB488A",
                    "0FD5B655A297F984D1AD5E3D62E255975C5F70FA",
                    "BEF55067C141594D346A9CC5DBEE1D6A739D2D88",
                    "91217D3AC8AAA5EEC197525206F3959F7EE10FAC",
                    "2B1C501535C074E290DA763D6A8922DA3FADDBB4",
                    "D508053BD6A54D6987A60F90A3050C55D181DAE0",
                    "7CD1200BCD2C86398DCD85D8AE8C82B5A84A79C9",
                    "8D9F8CCC22C8EA2BCA99106E2004C0A0E8CEEBDB",
                    "FD946078771C5EB12212BF0892B5056B9D05AB21",
                    "0CEA591BD75710C5579B4D9AA442679DA6A95ADF",
                    "B55A458805DB279666ADD671BA11FAE74439EEEC",
                    "B03B2E17D1D4102DE186E300AE573D98BC6DE5EE",
                    "24C9DD4507BE67287E76F6D722F2EE775F264E27",
                    "BB171B78E3CA72512AD4F4927C88CF3B33B5C148",
                    "D612D2A6F327953F0630A295A3756EEF5439C134",
                    "E5DC3D1C24F32AF105709420DF613384F403EA0D",
                    "A83C879A5A81541D266D5BE30A151CE7A0E25980",
                    "8E103216B80B5DD5323B55745354B035405B56ED",
                    "666B393DB16B7D4145A08BADBC2CF60A1755D3C4",
                    "5230006F72EE718E5E76D2C8185ABA2B339F7993",
                    "8196CDC075DA47E3B07A62DB618407F587032983",
                    "08B85E6E7738346945EEA5DC565DB04625DC5BB3",
                    "3813764C992260621EF7084027F9F000BF4C6ACE",
                    "CFCB16344FB4DCB028ADE0AA2DDA24F9E4817470",
                    "C81B218414928BC5DE632CE5C50DE43461ADA70D",
                    "818152C4FE8E33578E1CE379D52161F094F260E9",
                    "C13D7B5F9FE80D2F4608F0A6ED3BF7DE04A20B25",
                    "448608231649251209502D8503C729F7754DDD69",
                    "6673F0A4EEF6A96D278201ED298D396C9AA77D24",
                    "E2455D1E8FEA3B58258A0252DD7D2CA0E785F5F0",
                    "0CA00EEA382CE9195B8FF3A3A73A936DACC316A2",
                    "9ABBB493BDA0DCCFE89EBE4C13D40A93610CF788",
                    "450B19A5D9DA6880132A34D0539B12EFD7323D71",
                    "05C9CE6951B0B1B5449233C3390263F3B890F1CD",
                    "89985DA3D414A1F4D42E6F27CF03EC4B11FA68D5",
                    "72519C81F71F91F3748899360F413B79A183E5F6",
                    "E0E7A279E3DFADDC57FE5577DBF53B078D4F30C1",
                    "79AED347A5BEC70B328578AB037F47BD4B85C849",
                    "347E19CD0B324D26CEB185A75B8CAE84B61D56FB",
                    "1C82134F29E9B6E78F1DF975D3C86D397D12E6D3",
                    "2E0C5D42DA880A1594D9A1ED24BE9D57F7FD1BC3",
                    "90F577F2892E2C87536C194440BAFE77F79DF53A",
                    "351332DF63F26EB8C40478BB074CD83D715EC559",
                    "02436C3DCDE20F7F137DA8332569CEC9537ED80E",
                    "D89384F5573CAEB5A4D75999A1B807A89625448C",
                    "23BA7DDABD82F7209B89B15454D342B86A1954AC",
                    "6F7AB54A0891B6D2AE2B7408CB29F1EE51073408",
                    "A7075772507FD875CBF0CA911EA18B34FFD17F9E",
                    "70DEC5E51511A5B591E676AA0CD67CD951E57286",
                    "18065B0A892249AA1858A8AB813526242EE3851B",
                    "1B693DB9FD451397871977C1C8408DE8D7713850",
                    "23DBCAA282A5014C0C3AD5739F9D8983902C7961",
                    "40A2790EE7CC8421E6EE709624BC675F60D6171B",
                    "3A6E5253107BC38A61F185C6F92A9F8D242C2EA9",
                    "E9821266AF8C9EAB7C1A1EB6FD93655ED76FB479",
                    "9DC28A29751E5DFD5A7276D5E74B1474DC8C872F",
                    "B54EEC67022E11E9869AA0D3E8F0DBC5FD5DB9C2",
                    "B10E28F11F5B6749FD82FD32FEF513761691B56A",
                    "FD059D3BAC3F6E1D847A9EBA63A7F47DD87FE88E",
                    "641DC1B250E6AB2BF9C5857B4A4B00DFCF60D303",
                    "9B45D366964404ACE7712C5B5BA0392E119AAFAD",
                    "7DC86F0C9BDCC0BE4A939DAE0C6AB15391AC9462",
                    "CD505129C6A8C1BE65BA6F0FD5DB142999E5A0E3",
                    "E63B796EDFA27EC912BA529D9F33EDE927F2E069",
                    "7201D6FD07FDF11478BC0F2E534BF2B8A21D97ED",
                    "2E8ACF8C914BD35FE4EBE26BD9E1245DBF6720D1",
                    "C7E3DD52C722BC3C0BA0F68D3E4290094EA0D3C3",
                    "F3D32C6FF99D44EDFD59EDC25BB57DB10434E396",
                    "6C8BBEE0739B406224CF1A4D441F745B3532214C",
                    "3ABBDC9A7DE19781713CA266861B76ABF7BF1290",
                    "882C4BC0B2F2B2B256D048D2DF2E85B933D1EDEF",
                    "91A591419297B73DBB78FAC5A5B8F72364F45250",
                    "0D06DA43A76ECF88E20ADA5324BE10B99308B255",
                    "3D5BC49DAAA8849194B3DB235CBE2D6950E38D64",
                    "92DBAA4C55FFC055CD55B4A1BED61947EAAE8475",
                    "8ED9158EB7C12E984359BC8AB361E2AF635801C7",
                    "78D6A599790E66D4C4D2F7AD1990CEAFA872FB93",
                    "661BF9AF8B73FBF64FE715F9860A8617E84F3D71",
                    "02F905394329DAE92D0F4DFD7DA8D28DE729C08E",
                    "FD87BAB30EBE5132C9B8DE251D3C140BEF1C63F8",
                    "7A333215C22FBEDE60AE459F67F87ACAEC9A7DEE",
                    "EC45D8736952B0A8385B6D5343ED1D1A7B4FB8BB",
                    "8A4B1229437521153B0609F7286148C582A0347C",
                    "496ED97CD370DE2C9A4160D5A674E5833845FB7A",
                    "2B53B1DB94CBC228F0355A1F5438742BA04B0ACC",
                    "57044D34B5E717233B648EE01B9AB2A5CA1B8A1B",
                    "CBE4ECD4D3388CBD68C7074CE845E439F9EEE642",
                    "3098F1041582810D6C068978C5BAD1862B6C7D8A",
                    "65A0E28263DB90017E94279A5886B8F1E138E38C",
                    "5D0089CBDD4FD54B983D28BA05D7AA8B7EBE4518",
                    "F5EF58144D52A24EB8F30C81A9A2C703A5E4ECFD",
                    "6D36C5336CEED98E9411AC4E524D15B71F97C415",
                    "21B82FA4B2CB9F1FBB3C3BB023D7ACC488908BB6",
                    "46D53B9AE2244F8718FFEE46B7772B5E6C0435C1",
                    "B760EB28E17314AD5B57DD6E17B6BCC0A0E02FF7",
                    "2F3A401005AB5D47F2E4D0CFA11B0A7300A9A652",
                    "F88C6DD90305164ABDB63836D344C7BB8CFC95E4",
                    "15DC20DE5A38A64A5FE939C74EFC6079FC2B7355",
                    "94A68BBFBFD4E0792B8BFCE5AAE35D1E2F91602E",
                    "95A85E58EE1B02FA8282379CD17357560FA6816E",
                    "D94F14D64201CD047438FC31E67268C80C9C7ED7",
                    "15935172A4F9E19D8691B642EDFAE3383E54D86A",
                    "6852DB1492B4A65A8A01F2E66379C306A22EF994",
                    "E2EC1332CB6BB2A06D0E24B7639FF6B9A6C60168",
                    "B07EA6D4E948AB547D1B84AB2C63CEA3DF4DB37B",
                    "268B1376DAC50AD020F9B2EF39EE6FBCFD9050DA",
                    "E0FCD3A430218FB6A097F4FC786B80B667E6BAF4",
                    "F1C27C16EFAFAE6F4DB117257B2516FD4E146E6C",
                    "920A4DD6E2DC2812550A330AFAF5501D4C45A7E1",
                    "05CDF0A48EF5304CEA8733B9D1CC6002F1799049",
                    "921C7811F0ABD812F6B8AA437C7393040D8B1EAA",
                    "F55A95284744EA2ADFD24128C22A2FACD8C9A958",
                    "19A349FCB0E5CA1EE1D7CE3E68CB6A143ADB64CA",
                    "AA79C417BE738CF7A94EF4582B43B1D178E90337",
                    "7BE4F34BDF1427CE5CB7F737DEF72006FA6350BA",
                    "BF12D169C85182008043543DC53AA737CC11ECB5",
                    "657D627760A62039A7959012E203B6C9BC0D3A0E",
                    "B35DAEB948A1352D4D7C2C174BF1A33DECBA2EF7",
                    "E8C42A7AC3E3A7E48B0FDE46C6ACC134FB992359",
                    "977457E3BDD7A6937FD812EAA19939A59C6805E6",
                    "66238A9DCA62F91F4B5ED09ACD93E104090848FC",
                    "AAFDB32987F5C601DEA73F1E864D3651750CB6A6",
                    "D470E1C76A904C6F1194F7DF4B06E9FDCB965429",
                    "2FE56F1F35D4A41F8461FE8B69B67494D7C728D0",
                    "5B572617DC13222ADFC6EC1A548A046C96FB90D2",
                    "CE69DE4164EB6952E92E79261F9E465CD9976503",
                    "3C4B8D0C84311D53349AC6791FCC26A0DBAA4EB5",
                    "7D11689BE106A26283E3BC24D0F7A3A68D2141D0",
                    "F6DCC13666CB2684BFCF94BF3D192CCBEC39E2C4",
                    "3E0E5BEB4F0B6F0795C785AFC69CEA2B12137E4A",
                    "B1DF1F713C5F0E7E03050C5D9D689AB49263E7C0",
                    "9FCD7937B2A252408F29BFBFFA1B22226CDF81B2",
                    "0F756DD609A1EC6FD721D735916398BA6E1A865C",
                    "E10F018CE3DFC20332C08D6B1D7A8EB0921A2F73",
                    "E140B3DA68B2D462BD54E14868158660374CE777",
                    "C04C4D992522548ECC28CEBF72CC2C4C1EC90DA4",
                    "C6B879A5CA8F84DFE1A91486150037828F871BF5",
                    "039A86C9A41CBB364E41AA5CCFF796FF35D3A0F7",
                    "DEF78141FA2A28E3EF3296560A72D19EDB9693F7",
                    "0D7C18C3934684BC2F7F64ED0B9AA31A785F7D41",
                    "966F2E394C2C7F09ECA7CBE731A683E01153CFEA",
                    "5EC8A390F497B9821D9D763D22A7A3E46BC510C0",
                    "4341695734475ED56382536DD0AAB01D85332CCE",
                    "AC47CF27B59B8CAF5EE07832055D1ECD42657D89",
                    "B11C17D8022C5FBC1CCA288EF5365FC15E327BD7",
                    "5157D4666438B8F3068113F63888D75AFE752D2A",
                    "3E633D5B7E46D09129E214F89F285413E55E6120",
                    "891274AEBA94409674261F353932693A9ADA7512",
                    "6A6F06801E356FF387EA50B494C2E6EEFA368C8D",
                    "7FE8694C80B10F76D62692A0D62E6F2E0B6013BC",
                    "FF069512D5DD16B6E8FE473F205D40715DC14258",
                    "CCD22C5C1B0CE82111592D035E96F9CA31A64607",
                    "4A74B004D7DB916A867F21E15C9C666FD071D565",
                    "333AFC4DD7A73E3B2A47BCAFCF58031274BD96FC",
                    "0E78F62CAC038505E3A1D4AA5592E55CF7F9BB0E",
                    "F9C3CB5DF01337392530F9EF846F019EA7BD9F6D",
                    "8E44DEC898D9C57AFB42A8EEB9686CA6EE6B001D",
                    "2E09B4809CEF98DF23F1C605A917DE8776C5E5DA",
                    "31004024493C8FC4790E590AAE5ABB71167033DA",
                    "B37A901BB415DB02EC4E33B061D6F29B2C09AB6E",
                    "D5344632BBEE2C16ED6EE0F22941CF9E9A9B7CFA",
                    "97BC800B0EC5BC4E6FC29037DD79AC3E404C42F1",
                    "28C35443BB3C708BC90E5EA97B357C64B50BB2A6",
                    "197248D8C73982AD052AB41E4E181421A3A3F64A",
                    "EE3E154708D2B1C3331666B8846E2D0159CA147D",
                    "B16F475EF3DABF7BB828E80F03A734553DABCC1A",
                    "4232D15954819CF5CA420884AA451838EC29EA74",
                    "68DEAC0489C42FE513DE8766FFB1A7F26CFA10BA",
                    "03E6A29C6894C4A1DF45F0C9410B872DD6CADF73",
                    "64CE4E2D19561D4E264AD4B5B49E5AA2E36D864C",
                    "4A62C918B955755CA97563308C1D6D66EAE2408E",
                    "DBCF246B9BF1AE3875A24551F0AD530C4A506855",
                    "9A0B976398C7211AF59220944D9C746C5FD3F264",
                    "1F2958B44EBE669506D31B03DA01AAAD6B4B3477",
                    "77DF568A68F50AC57E900B4DF7FAC0A62539180C",
                    "FC1D863288D277E39302FD538EDC439A95CEA048",
                    "4BEBFDA95E1174E3A742B14326A2E15789CB20E4",
                    "4462A1B9EDC6D9C34446E02BFDF3219DA8D75AC5",
                    "22466C3C2E84D2924535335EF0E2A3B8438DF71E",
                    "B0B62A93344C59502BF66BEBCD2DB387388AD97E",
                    "30E5B9357C41B44CDD630A559836A574810DE0DA",
                    "E8BC67895FFB04BC15DC08DD9048F4811D28DF59",
                    "241EF3E92BDB85B363240E3F93D68CB557230E58",
                    "460796E447AFD1DA419C424D969B16D060C1F9CF",
                    "22A8DB77A3339F0F8BC539109B79169631780F72",
                    "5BF245BD8A4A9879B03FD4C156CBBD2BA5AD2CD1",
                    "C8216E53B9FE4FE77366B3A80510CEFFE6A039A6",
                    "B36BA2BF25C4B5EF3E9BA5D7B863EA5975566F12",
                    "4CDAD095DB8296F691EE641FD3A2267B19DA5463",
                    "AC6C2DAB8A432571B5DC481697687DB88FECDF4C",
                    "D83FE4313F0101F08DE8C8F7147D76B5A2A2F18B",
                    "F908E1008B9A4C6322A65EEBB6049A8212FFD82A",
                    "D7F4367F074EF48EAF2699619453E54888E8FC01",
                    "E1485CC4F63CC8624ECB98720AB108C5D4F20216",
                    "42E0F5D6115D359A7026FBABA1F10CD9F9315756",
                    "5656A4BBE3531ECCE113C3CEF80560A7B9DF9C50",
                    "4374394D381B2AE6D72AD4893B1DD2751077887D",
                    "05BD482179BBC0E336B04B5B4A25A30B02EB647F",
                    "37EDC3A1634DCD9A1A90DD3243AB69A0BD0BC188",
                    "8E6A32EA87A44A15F9D9605BCDAF525294D95333",
                    "173A23D59F89804A5C991AD4DE3B75F31BBC4600",
                    "7B51893120DDC14ECAA08932DE9E4FF2C854B9A6",
                    "6C794941928DC2388536353716A677C4805B6BD3",
                    "C74E86BC4A65A5A992242B4B403BF30D4D207F67",
                    "982CF32C640E8986A953CE5F441875E9AEF7186D",
                    "0026878F255E05DFCD756FA8E18EB668285C9B84",
                    "C4804EBA43D018E752F6BFA248FF6BCF5342C6AD",
                    "5CEFBEA071F389640DB0D2E0B3E516C6D273B2B1",
                    "A524DF703F84A175B4C9367AD55B2A3AB5B4301A",
                    "FAAB772766B3CC9873A002E8AC647E96D3135B4C",
                    "1913E853BCD139D82624A70E7485F31D2DA9E38A",
                    "5105BB11BC226692DE8A73357822FA7E09857A9F",
                    "350A782169E85BB95FBBC548622406A7682C0354",
                    "F397F669E80A6A86943A2DE64ACA3A6D4698629A",
                    "F25F4E17C87195D28462568177BB63D196929736",
                    "0D9E0D5E6ECAF62C84F19C3B0CF67D744897BD2E",
                    "FAAB82D5BADB7B7D51256C60D638CEA657AAC51E",
                    "1F0D7E0FD3EABA11EDEDB642C1E7D43350462339",
                    "B713ADAA51A1EA2C8D0AA3F5B17902B148A08D03",
                    "0DD43E488F2A524882585E3A95329B86FE476982",
                    "F265464290E61125AE547002A9CC64A2BE3B4832",
                    "86E95B3894C0C0BC18D73B1195EE31B11BF51B3B",
                    "7999602FBD5135E6848C36DEC9E44EE9403B85C5",
                    "EBC60DD73354C7701266EEB228E3A6E70E50C710",
                    "09CD7C13136749CBD07007661864562548A7C34B",
                    "025A95259D5144888A5F56B9263B30D34699F3CA",
                    "3DAC38403B45E4AF95322833FD8C764BB81817E1",
                    "61FDCDE990D711FC8C224D68AA14AA44B23AC714",
                    "EC2A160B88457651A37CE0E3CBC585E3D05DA491",
                    "08040F64BEE6391C43CA5B6A16F7246732260911",
                    "04EAF11C29A8D97673A609CD9B46E13C5030798C",
                    "68B61165E4A3D0CFB6DE606367D8C14AA33F56C5"
            };

            /// <summary>
            /// A value type. Copies returned by GetState are detached from the validator, while
            /// assignments through the state field change the validator itself.
            /// </summary>
            internal struct LicenseState
            {
                /// <summary>
                /// Owner and key exactly as last passed to SetKey, even when that call's
                /// verification failed.
                /// </summary>
                internal string Owner2, Key2;

                /// <summary>
                /// Starts at -1. Verify sets it to the owner length once the empty and revoked
                /// checks pass, and adds the key length only after the signature is accepted. For
                /// example, owner "Acme Ltd 42" (11 characters) with a 172-character key gives 11
                /// during the check and 183 after it.
                /// </summary>
                internal int KeyLength;
            }
            
            /// <summary>
            /// The validator's mutable state. After construction it is changed field by field and
            /// never replaced as a whole.
            /// </summary>
            private LicenseState state;

            /// <summary>
            /// Counts successful CheckLicense calls and drives the periodic re-verification.
            /// </summary>
            private int checkCount;

            internal LicenseValidator()
            {
                state = new LicenseState();
                // -1 means no key yet, which CheckLicense reports as false rather than as an
                // exception.
                state.KeyLength = -1;
            }

            /// <summary>
            /// Overwrites the file at path with a watermarked copy. The extension picks the save
            /// format. An unsupported extension throws from GetImageFormat after drawing but before
            /// saving, so the file on disk stays unchanged.
            /// </summary>
            internal void StampFile(string path)
            {
                System.Drawing.Image image = null;
                // The file is opened read-only, and the stream is closed before the save, which
                // leaves the same path free to be written.
                using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    // Copying into a new Bitmap separates the pixels from the stream. GDI+ images
                    // created by FromStream need their stream kept open, and this stream closes at
                    // the end of the using block.
                    image = new System.Drawing.Bitmap(System.Drawing.Image.FromStream(stream));
                }
                // Draws onto the in-memory copy only; the file changes at the save below.
                this.DrawWatermark(image);
                // Path.GetExtension keeps the leading dot, and GetImageFormat strips it.
                image.Save(path, GetImageFormat(System.IO.Path.GetExtension(path)));
            }

            /// <summary>
            /// Draws the fixed trial text in gray at x = 10, repeated down the image. The caller
            /// owns the image and disposes it.
            /// </summary>
            internal void DrawWatermark(System.Drawing.Image image)
            {
                // The font is 12 points for images wider than 400 pixels and 8 points otherwise.
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(image))
                using (System.Drawing.Font font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, image.Width > 400 ? 12 : 8))
                {
                    // Rows are at least two text heights apart, and at most about six fit by
                    // height. For example, height 600 with font height 19 gives step max(38, 100)
                    // = 100.
                    int step = Math.Max(font.Height * 2, image.Height / 6);
                    // The first row starts 10 pixels from the top.
                    int y = 10;
                    // Stops before a row would run past the bottom edge. Continuing the example,
                    // rows at y = 10, 110, …, 510 are drawn because 510 + 19 < 600, and y = 610
                    // ends the loop. An image no taller than 10 plus one font height gets no text.
                    while (y + font.Height < image.Height)
                    {
                        graphics.DrawString("[NReco PdfRenderer Trial]", font, System.Drawing.Brushes.Gray, new System.Drawing.PointF(10f, y));
                        // The y values advance by whole steps, so the spacing stays even down the
                        // image.
                        y += step;
                    }
                }
            }

            /// <summary>
            /// Takes the extension with or without its leading dot and in any case. An empty
            /// extension, or any format other than png, jpg/jpeg or tif/tiff, throws
            /// NotSupportedException.
            /// </summary>
            internal System.Drawing.Imaging.ImageFormat GetImageFormat(string extension)
            {
                // A null extension returns a null format instead of throwing.
                if (extension == null) return null;
                // Strips one leading dot, so ".PNG" and "png" both map to Png.
                if (extension.StartsWith(".")) extension = extension.Substring(1);
                // ToLower uses the current culture's casing rules.
                switch (extension.ToLower())
                {
                    case "png":
                        return System.Drawing.Imaging.ImageFormat.Png;
                    case "jpeg":
                    case "jpg":
                        return System.Drawing.Imaging.ImageFormat.Jpeg;
                    case "tif":
                    case "tiff":
                        return System.Drawing.Imaging.ImageFormat.Tiff;
                    default:
                        // The message carries the extension with its dot already removed.
                        throw new NotSupportedException(extension);
                }
            }

            /// <summary>
            /// Current combined length of the stored owner and key, with null counting as zero.
            /// Comparing it with the recorded KeyLength shows whether the stored strings changed
            /// after they were verified.
            /// </summary>
            internal int GetKeyLength()
            {
                return (state.Owner2 != null ? state.Owner2.Length : 0) + (state.Key2 != null ? state.Key2.Length : 0);
            }

            /// <summary>
            /// Returns a copy of the struct, so callers cannot change the validator through it.
            /// </summary>
            internal LicenseState GetState()
            {
                return state;
            }

            /// <summary>
            /// Gives one of three results. It returns false when no key has reached Verify's length
            /// step. It throws when the current strings' combined length differs from the recorded
            /// length. Otherwise it returns true.
            /// </summary>
            internal bool CheckLicense()
            {
                // KeyLength stays -1 until some Verify call gets past its empty and revoked
                // checks. A failed first SetKey that stopped at those checks still lands here.
                if (state.KeyLength < 0) return false;
                else if (!this.GetKeyLength().Equals(state.KeyLength)) throw new Exception(this.invalidKeyMessage);
                else
                {
                    // Reached only when the lengths match. After a Verify that recorded the owner
                    // length but rejected the signature, the lengths differ and the branch above
                    // throws instead.
                    this.checkCount++;
                    // Every 10000th successful call runs the full signature check again. That
                    // check may throw, and because Verify reassigns KeyLength, it also records the
                    // length afresh.
                    if (this.checkCount % 10000 == 0) this.Verify();
                    return true;
                }
            }

            /// <summary>
            /// With no key set, this throws the generic licence-required exception. A length
            /// mismatch instead surfaces as CheckLicense's own invalid-key exception.
            /// </summary>
            internal void EnsureLicensed()
            {
                // The second test reads KeyLength after CheckLicense, which may have just run
                // Verify and reassigned it.
                if (this.CheckLicense() && this.GetKeyLength() == this.state.KeyLength) return;
                throw new Exception("Commercial license key is required " + 
                    "(https://www.pdftools-vendor.example/pdf_to_image_renderer_net.aspx)");
            }

            /// <summary>
            /// Together with MagicLength, gives the offset of 24 at which GetRsaParameters starts
            /// reading key fields.
            /// </summary>
            private const int BlobHeaderLength = 20;

            private const int MagicLength = 4;

            /// <summary>
            /// Returns the lowercase hex SHA-1 of the UTF-8 text: two digits per byte, 40
            /// characters in all.
            /// </summary>
            private static string ComputeSha1Hex(string text)
            {
                using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
                {
                    byte[] hash = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    // "x2" pads each byte to two digits, so 0x0A becomes "0a".
                    for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                    return sb.ToString();
                }
            }

            /// <summary>
            /// Takes the run of digits at the end of the owner name and looks up its SHA-1 in the
            /// revoked list; for "Acme 4711" the hashed text is "4711". Verify calls it only after
            /// the owner is known to be non-empty.
            /// </summary>
            private bool IsRevoked(string owner)
            {
                char[] ar = owner.ToCharArray();
                System.Collections.Generic.List<char> br = new System.Collections.Generic.List<char>();
                // Walks backward and stops at the first non-digit, so "A1B23" yields "23".
                // char.IsDigit accepts any Unicode decimal digit, and those characters are hashed
                // as their UTF-8 bytes.
                for (int i = ar.Length - 1; i >= 0; i--)
                {
                    char cr = ar[i];
                    if (!char.IsDigit(cr)) break;
                    br.Add(cr);
                }
                // The digits were collected last-first, and reversing restores their order.
                br.Reverse();

                // Only the digit string is matched, so owners that differ only in the text before
                // their digits match the same entry.
                string k = ComputeSha1Hex(new string(br.ToArray())).ToUpperInvariant();
                foreach (string s in revokedKeyHashes)
                {
                    // Linear scan that ends at the first match.
                    if (string.Equals(s, k, StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }

            /// <summary>
            /// The order of steps matters: empty checks, the revocation check, a partial KeyLength,
            /// then the signature check. Every failure throws, and only a full success leaves
            /// KeyLength equal to GetKeyLength().
            /// </summary>
            private void Verify()
            {
                // Empty or null values throw before KeyLength is touched, so any previously
                // recorded length survives.
                if (this.state.Key2 == null || this.state.Key2.Length == 0) throw new Exception(this.invalidKeyMessage);
                if (this.state.Owner2 == null || this.state.Owner2.Length == 0) throw new Exception(this.invalidKeyMessage);
                // A matched owner also throws before KeyLength is touched.
                if (this.IsRevoked(this.state.Owner2)) throw new Exception(this.unsupportedVersionMessage);

                // A partial value. If the signature check below fails, this value stays and no
                // longer matches GetKeyLength(), so every later CheckLicense throws.
                this.state.KeyLength = state.Owner2.Length;

                // Invalid Base64 throws from DecodeKey here, outside the try below, with the same
                // message text.
                byte[] signature = DecodeKey(this.state.Key2);
                // The verification key is this assembly's strong-name public key, so a key
                // validates only against a build signed with the matching key pair.
                byte[] publicKey = System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(LicenseValidator)).Assembly.GetName().GetPublicKey();
                // A null key stops verification with its own message instead of the invalid-key
                // one.
                if (publicKey == null) throw new System.Exception("NReco.PdfRenderer is not strongly signed");
                // The signed message is the owner string's UTF-8 bytes. The key text is the
                // signature itself.
                byte[] data = System.Text.Encoding.UTF8.GetBytes(this.state.Owner2);
                using (System.Security.Cryptography.RSACryptoServiceProvider lRcsp = new System.Security.Cryptography.RSACryptoServiceProvider())
                {
                    System.Security.Cryptography.RSAParameters lRp = GetRsaParameters(publicKey);
                    // Keeps the imported public key out of the machine's key container.
                    lRcsp.PersistKeyInCsp = false;
                    lRcsp.ImportParameters(lRp);
                    // SHA-1 is the hash the signature is checked against.
                    System.Security.Cryptography.SHA1CryptoServiceProvider lHp = new System.Security.Cryptography.SHA1CryptoServiceProvider();
                    try
                    {
                        // A false result and any exception from VerifyData both reach the catch,
                        // so every rejection at this step reports invalidKeyMessage.
                        if (!lRcsp.VerifyData(data, lHp, signature)) throw new System.Exception();
                        // Completes the length as owner plus key, which equals GetKeyLength() as
                        // long as the stored strings stay unchanged.
                        this.state.KeyLength += this.state.Key2.Length;
                    }
                    catch (System.Exception)
                    {
                        throw new System.Exception(this.invalidKeyMessage);
                    }
                }
            }

            /// <summary>
            /// Stores both strings before verifying them, so a rejected pair remains in state and
            /// later length checks read it.
            /// </summary>
            internal void SetKey(string owner, string key)
            {
                this.state.Key2 = key;
                this.state.Owner2 = owner;
                this.Verify();
            }

            /// <summary>
            /// Converts a FormatException from bad Base64 into the generic invalid-key exception.
            /// </summary>
            private byte[] DecodeKey(string key)
            {
                try
                {
                    return System.Convert.FromBase64String(key);
                }
                catch
                {
                    throw new Exception("Invalid license key");
                }
            }

            /// <summary>
            /// Builds the exponent and modulus from fixed offsets in the key bytes. The header is
            /// 24 bytes (20 + 4), and 4 more give b = 28. The exponent is 4 bytes at 28–31 and the
            /// modulus 128 bytes at 32–159.
            /// </summary>
            private static System.Security.Cryptography.RSAParameters GetRsaParameters(byte[] keyBytes)
            {
                System.Security.Cryptography.RSAParameters lRp = new System.Security.Cryptography.RSAParameters();
                // Only null or empty input is rejected here. A too-short array makes Slice return
                // null for the missing field.
                if (keyBytes == null || keyBytes.Length < 1) throw new System.ArgumentNullException("keyBytes");

                int n = BlobHeaderLength + MagicLength;
                int a = 4;
                int b = n + a;
                int l = 4;
                int m = b + l;
                int dpl = 128;

                lRp.Exponent = Slice(keyBytes, b, l);
                // RSAParameters takes big-endian values, so the stored bytes are read in reverse
                // order.
                System.Array.Reverse(lRp.Exponent);

                // 128 bytes give a 1024-bit modulus. It too is reversed into big-endian order.
                lRp.Modulus = Slice(keyBytes, m, dpl);
                System.Array.Reverse(lRp.Modulus);

                return lRp;
            }

            /// <summary>
            /// Returns null instead of throwing when offset + length exceeds the source. For
            /// example, a 100-byte source read at offset 32 for 128 bytes gives null.
            /// </summary>
            private static byte[] Slice(byte[] source, int offset, int length)
            {
                if (source == null || source.Length < offset + length) return (null);
                byte[] b = new byte[length];
                // Copies exactly length bytes starting at offset into the new array.
                System.Buffer.BlockCopy(source, offset, b, 0, length);
                return (b);
            }
        }
    }
}
