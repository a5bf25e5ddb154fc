<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:soapenv="http://schemas.xmlsoap.org/soap/envelope/" xmlns:tem="http://tempuri.org/">
  <xsl:template match="/">
    <soapenv:Envelope>
      <soapenv:Body>
        <tem:ExecuteTransaction>
          <tem:request>
            <xsl:copy-of select="*"/>
          </tem:request>
        </tem:ExecuteTransaction>
      </soapenv:Body>
    </soapenv:Envelope>
  </xsl:template>
</xsl:stylesheet>
