<Object xmlns="http://www.w3.org/2000/09/xmldsig#">
  <SignatureProperties>
    <SignatureProperty Id="idOfficeV1Details" Target="#{0}">
      <SignatureInfoV1 xmlns="http://schemas.microsoft.com/office/2006/digsig">
        <SetupID></SetupID>
        <SignatureText></SignatureText>
        <SignatureImage />
        <SignatureComments></SignatureComments>
        <WindowsVersion>6.1</WindowsVersion>
        <OfficeVersion>16.0</OfficeVersion>
        <ApplicationVersion>16.0</ApplicationVersion>
        <Monitors>1</Monitors>
        <HorizontalResolution>1920</HorizontalResolution>
        <VerticalResolution>1080</VerticalResolution>
        <ColorDepth>32</ColorDepth>
        <SignatureProviderId>00000000-0000-0000-0000-000000000000</SignatureProviderId>
        <SignatureProviderUrl></SignatureProviderUrl>
        <SignatureProviderDetails>9</SignatureProviderDetails>
        <ManifestHashAlgorithm>{1}</ManifestHashAlgorithm>
        <SignatureType>1</SignatureType>
      </SignatureInfoV1>
    </SignatureProperty>
  </SignatureProperties>
</Object>
